/*
 * Holds one setting in an XML file, found by an XPath and a kind of "XAttribute" or "XElement",
 * and moves its value out of and back into that file. Read fills Value from the file unless Value
 * is already set. Write puts Value back, first creating the file and any missing elements. Missing
 * structure is built by CreateXPathStructure, which walks a small subset of XPath (element names
 * with an optional single attribute predicate, plus a trailing attribute step) and adds each step
 * that is not yet present. A new file starts with a placeholder root that the first real element
 * replaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Sellezo.Updater
{
    public class CustomConfigValue
    {
        /// <summary>
        /// Placeholder root name for a newly created document; CreateXPathStructure swaps it for
        /// the first element it adds.
        /// </summary>
        private const string FakeRoot = "FakeRoot";

        private string LogString {
            get { return $"Value of xpath '{XPath}'\n\tin file '{Source}'\n\t"; }
        }

        public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

        public string Source { get; set; }
        public string Kind { get; set; }
        public string XPath { get; set; }
        public string Value { get; set; }

        public CustomConfigValue(string source, string xpath, string kind)
        {
            Source = source;
            XPath = xpath;
            Kind = kind;
        }

        private T GetXObject<T>()
        {
            var configDoc = XDocument.Load(Source);
            return GetXObject<T>(configDoc);
        }

        /// <summary>
        /// Takes the first node the XPath selects, cast to T, or default when none match; a first
        /// match of another node type makes the cast throw.
        /// </summary>
        private T GetXObject<T>(XDocument doc)
        {
            var result = (IEnumerable)doc.XPathEvaluate(XPath);
            return (result?.Cast<T>()).FirstOrDefault();
        }

        /// <summary>
        /// An existing file is loaded as is; otherwise the file is created and the structure for
        /// xpath is built and saved into it before it is returned.
        /// </summary>
        XDocument GetOrCreateXml(string fileName, string xpath)
        {
            XDocument doc;
            if (File.Exists(fileName))
            {
                doc = XDocument.Load(fileName);
            }
            else
            {
                using (var dsFile = File.Create(fileName))
                {
                    doc = new XDocument(new XElement(FakeRoot));
                    CreateXPathStructure(doc, xpath);
                    doc.Save(dsFile);
                }
            }
            return doc;
        }

        void CreateXPathStructure(XDocument doc, string xpath)
        {
            // Double quotes become single quotes because the pattern only accepts single-quoted
            // predicate values.
            xpath = xpath.Replace("\"", "'");
            // Group 1 is an element name, groups 3 and 4 an optional [@name='value'] predicate,
            // and group 5 a trailing /@name step; text the pattern cannot match is skipped between
            // matches.
            var regexp = new Regex(@"/*([a-zA-Z0-9_\.\-]+)(\[@([a-zA-Z0-9_\.\-]+)='([^']*)'\])?|/@([a-zA-Z0-9_\.\-]+)");
            var match = regexp.Match(xpath);
            XNode node = doc.Root;
            var path = new StringBuilder();
            while (match.Success)
            {
                var e = match.Groups[0].Value;
                var nodeName = match.Groups[1].Value;
                var attrName = match.Groups[3].Value;
                var attrValue = match.Groups[4].Value;
                var attrOnlyName = match.Groups[5].Value;
                var currentPath = path.Append(e).ToString();
                // Evaluated as an absolute path from the current root, so elements already reached
                // by the same prefix are reused rather than duplicated.
                XNode nextNode = doc.Root.XPathSelectElement(currentPath);
                if (nextNode == null)
                {
                    if (!string.IsNullOrEmpty(attrOnlyName))
                    {
                        (node as XElement)?.SetAttributeValue((XName) attrOnlyName, "");
                        if (string.Equals(Kind, "XAttribute", StringComparison.OrdinalIgnoreCase))
                        {
                            nextNode = ((IEnumerable)doc.Root.XPathEvaluate(currentPath))
                                .Cast<XAttribute>().FirstOrDefault()
                                ?.Parent;
                        }
                        else if (string.Equals(Kind, "XElement", StringComparison.OrdinalIgnoreCase))
                        {
                            nextNode = (XNode)doc.Root.XPathEvaluate(currentPath);
                        }
                        else
                        {
                            throw new NotSupportedException(Kind);
                        }
                    }
                    else if (!string.IsNullOrEmpty(nodeName))
                    {
                        var newNode = new XElement(nodeName);
                        if (!string.IsNullOrEmpty(attrName))
                        {
                            newNode.Add(new XAttribute(attrName, attrValue));
                        }
                        // The placeholder is replaced rather than nested under, so the first real
                        // element becomes the document root.
                        if ((node as XElement)?.Name.LocalName == FakeRoot)
                        {
                            doc.Root.ReplaceWith(newNode);
                        }
                        else
                        {
                            (node as XElement)?.Add(newNode);
                        }
                        nextNode = newNode;
                    }
                    else
                    {
                        throw new FormatException("The given xPath is not supported " + currentPath);
                    }
                }
                node = nextNode;
                match = match.NextMatch();
            }
            if (doc.Root.XPathEvaluate(xpath) == null)
            {
                throw new FormatException("The given xPath cannot be created " + xpath);
            }
        }

        /// <summary>
        /// A missing file leaves Value untouched, and a non-empty Value already present is kept as
        /// a default. Here Kind is matched case-sensitively, unlike in CreateXPathStructure, and
        /// any other kind throws NotSupportedException. When no node matches, Value stays null.
        /// </summary>
        public void Read()
        {
            if (!File.Exists(Source))
            {
                Logger.WriteLineDebug("File '" + Source + "' not found; skipped");
                return;
            }
            if (!string.IsNullOrEmpty(Value))
            {
                Logger.WriteLineDebug(LogString + "used default value '" + Value + "'");
                return;
            }
            switch (Kind)
            {
                case "XAttribute":
                {
                    var xObj = GetXObject<XAttribute>();
                    Value = xObj?.Value;
                    break;
                }
                case "XElement":
                {
                    var xObj = GetXObject<XElement>();
                    Value = xObj?.Value;
                    break;
                }
                default:
                    throw new NotSupportedException(Kind);
            }

            Logger.WriteLineDebug(string.IsNullOrEmpty(Value) ? LogString + "not found; skipped" : LogString + "is '" + Value + "'");
		}

		/// <summary>
		/// A null Value means nothing was captured, so the file is not touched, but an empty string
		/// is still written. A missing node is created, given the value, and the whole document is
		/// saved back to Source.
		/// </summary>
		public void Write()
		{
            if (Value == null)
            {
                Logger.WriteLineDebug(LogString + "not found; skipped");
                return;
            }
            var doc = GetOrCreateXml(Source, XPath);
            switch (Kind)
            {
                case "XAttribute":
                {
                    var attribute = GetXObject<XAttribute>(doc);
                    if (attribute == null)
                    {
                        Logger.WriteLineDebug(LogString + "not found; create new");
                        CreateXPathStructure(doc, XPath);
                        attribute = GetXObject<XAttribute>(doc);
                    }
                    attribute.Value = Value;
                    break;
                }
                case "XElement":
                {
                    var element = GetXObject<XElement>(doc);
                    if (element == null)
                    {
                        Logger.WriteLineDebug(LogString + "not found; create new");
                        CreateXPathStructure(doc, XPath);
                        element = GetXObject<XElement>(doc);
                    }
                    element.Value = Value;
                    break;
                }
                default:
                    throw new NotSupportedException(Kind);
            }

            Logger.WriteLineDebug(LogString + "sets to '" + Value + "'");
            doc.Save(Source);
		}
	}
}
