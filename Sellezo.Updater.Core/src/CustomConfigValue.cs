/*
 * Saves one setting from an XML file and writes it back later. The setting is the first node an
 * XPath expression selects, taken as an attribute or an element as Kind says. Read loads Source
 * and copies that node's text into Value, unless Value already holds a default. Write puts Value
 * back and uses CreateXPathStructure to create the file and any missing elements or attribute
 * along the path. Source, Kind, XPath and Value are the whole serializable state, so an instance
 * can be stored between the Read and the Write.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace Sellezo.Updater
{
	public class CustomConfigValue
	{
		/// <summary>
		/// Placeholder root for a new file. An XDocument needs a root before anything can be added,
		/// and CreateXPathStructure swaps this one for the first element of the path.
		/// </summary>
		private const string FakeRoot = "FakeRoot";

		public string Source { get; set; }

		public string Kind { get; set; }

		public string XPath { get; set; } // xPath ключа

		public string Value { get; set; } // значение ключа

		private string LogString =>
			$@"Value of xpath '{XPath}'
	in file '{Source}'
	";

		public CustomConfigValue(string source, string xpath, string kind)
		{
			Source = source;
			XPath = xpath;
			Kind = kind;
		}

		private T GetXObject<T>() where T : XObject
		{
			var config = XDocument.Load(Source);
			return GetXObject<T>(config);
		}

		private T GetXObject<T>(XDocument doc) where T : XObject
		{
			// Node-set expressions yield a sequence. Cast<T> throws if a matched node is of the
			// other kind, for example an element when XAttribute was asked for.
			var all = ((IEnumerable)doc.XPathEvaluate(XPath))?.Cast<T>();
			return all.FirstOrDefault();
		}

		private XDocument GetOrCreateXml(string fileName, string xpath)
		{
			XDocument doc;
			// An existing file is loaded unchanged. A new file gets the whole path built and saved
			// before it is returned.
			if (File.Exists(fileName)) {
				doc = XDocument.Load(fileName);
			} else {
				using var file = File.Create(fileName);
				doc = new XDocument(new XElement(FakeRoot));
				CreateXPathStructure(doc, xpath);
				doc.Save(file);
			}
			return doc;
		}

		private void CreateXPathStructure(XDocument doc, string xpath)
		{
			// @?attribuxte=value
			xpath = xpath.Replace("\"", "'"); // allow to use double quote in regex
			// Each match is one step: a name with an optional [@attr='value'] filter (groups 1, 3
			// and 4), or a trailing /@attr (group 5). For example, a/b[@key='x']/@value gives "a",
			// "/b[@key='x']" and "/@value".
			var xp = new Regex(@"/*([a-zA-Z0-9_\.\-]+)(\[@([a-zA-Z0-9_\.\-]+)='([^']*)'\])?|/@([a-zA-Z0-9_\.\-]+)");

			var match = xp.Match(xpath);
			XNode currentNode = doc.Root;
			var sb = new StringBuilder();

			while (match.Success) {
				string scheme = match.Groups[0].Value;
				string nodeName = match.Groups[1].Value;
				string attrName = match.Groups[3].Value;
				string attrValue = match.Groups[4].Value;
				string attrToNodeName = match.Groups[5].Value; // node/@elementAttribute
				// The matched texts are concatenated, so currentXPath is the path prefix so far,
				// and it is evaluated against the document, as GetXObject evaluates XPath.
				string currentXPath = sb.Append(scheme).ToString();
				XNode findNode = doc.XPathSelectElement(currentXPath);
				if (findNode == null) {
					// For an attribute step, an empty attribute is set on the current element
					// first, so the following evaluation can find it.
					if (!string.IsNullOrEmpty(attrToNodeName)) {
						((XElement)currentNode)?.SetAttributeValue(attrToNodeName, "");
						if (string.Equals(Kind, "XAttribute", StringComparison.OrdinalIgnoreCase)) {
							var attr = ((IEnumerable)doc.XPathEvaluate(currentXPath)).Cast<XAttribute>()
								.FirstOrDefault();
							findNode = attr?.Parent;
						} else if (string.Equals(Kind, "XElement", StringComparison.OrdinalIgnoreCase)) {
							findNode = ((IEnumerable)doc.XPathEvaluate(currentXPath)).Cast<XAttribute>()
								.FirstOrDefault()?.Parent;
						} else {
							throw new NotSupportedException(Kind);
						}
					} else if (!string.IsNullOrEmpty(nodeName)) {
						var newXmlNode = new XElement(nodeName);
						if (!string.IsNullOrEmpty(attrName)) {
							newXmlNode.Add(new XAttribute(attrName, attrValue));
						}
						// The first element created replaces FakeRoot as the document root. Later
						// elements are appended to the element found or created in the previous
						// step.
						if (((XElement)currentNode)?.Name.LocalName == FakeRoot) {
							doc.Root.ReplaceWith(newXmlNode);
						} else {
							((XElement)currentNode)?.Add(newXmlNode);
						}
						findNode = newXmlNode;
					} else {
						throw new FormatException("The given xPath is not supported " + currentXPath);
					}
				}
				currentNode = findNode;
				match = match.NextMatch();
			}
			// Final check: the full XPath is evaluated again once the structure has been built.
			if (doc.XPathEvaluate(xpath) == null) {
				throw new FormatException("The given xPath cannot be created " + xpath);
			}
		}

		public void Read()
		{
			// A missing file leaves Value as it was, so Write later skips the target as well if
			// Value is still null.
			if (!File.Exists(Source)) {
				Logger.WriteLineDebug($"File '{Source}' not found; skipped");
				return; // skip for bundles
			}
				
			// A value preset in customConfig.json wins, and the file is not read at all.
			if (!string.IsNullOrEmpty(Value)) {
				Logger.WriteLineDebug($"{LogString}used default value '{Value}'");
				return; // default value has been set;
			}

			string value;
			switch (Kind) {
				case "XAttribute":
					value = GetXObject<XAttribute>()?.Value;
					break;
				case "XElement":
					value = GetXObject<XElement>()?.Value;
					break;
				default:
					throw new NotSupportedException(Kind);
			}

			// Value becomes null when the node is absent. A node found with empty text stores "",
			// which is logged as skipped but is still written by Write, since Write only checks
			// for null.
			Value = value;
			Logger.WriteLineDebug(string.IsNullOrEmpty(value)
				? $"{LogString}not found; skipped"
				: $"{LogString}is '{value}'");
		}

		public void Write()
		{
			// Null means Read found nothing, so the target file is left untouched.
			if (Value == null) {
				Logger.WriteLineDebug($"{LogString}not found; skipped");
				return;
			}

			// XPath is passed so that a newly created file already contains the path.
			XDocument source = GetOrCreateXml(Source, XPath);
			switch (Kind) {
				case "XAttribute":
					var attribute = GetXObject<XAttribute>(source);
					if (attribute == null) {
						Logger.WriteLineDebug($"{LogString}not found; create new");
						// After the structure is built, the same query is run again to get the new
						// node.
						CreateXPathStructure(source, XPath);
						attribute = GetXObject<XAttribute>(source);
					}
					attribute.Value = Value;
					break;
				case "XElement":
					var element = GetXObject<XElement>(source);
					if (element == null) {
						Logger.WriteLineDebug($"{LogString}not found; create new");
						CreateXPathStructure(source, XPath);
						element = GetXObject<XElement>(source);
					}
					element.Value = Value;
					break;
				default:
					throw new NotSupportedException(Kind);
			}

			Logger.WriteLineDebug($"{LogString}sets to '{Value}'");
			// The whole document is saved back to Source, including any elements created above.
			source.Save(Source);
		}

		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
	}
}
