using System;
using System.Collections.Generic;

namespace Sellezo.Updater.Hosting
{
	/// <summary>
	/// A command that prints listening ports, together with the parser of its output.
	/// </summary>
	internal sealed record ListeningPortsCommand(
		string FileName,
		string Arguments,
		string Package,
		Func<string, IEnumerable<ListeningPort>> ParseOutput);
}
