// Stand-in for the product's Norlelia.Tools.WorkspaceConsole.dll: takes -key=value arguments,
// prints each as it reads it and exits 0.
foreach (string arg in args)
{
	string[] pair = arg.TrimStart('-').Split('=', 2);
	Console.WriteLine(pair.Length == 2 ? $"{pair[0]}={pair[1]}" : pair[0]);
}

return 0;
