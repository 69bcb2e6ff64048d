/*
 * XmlDocument helpers for parsing, querying, building and editing XML. Reads return null, an empty
 * string or XmlNodeType.None for missing nodes and attributes. Most builders return null when the
 * document or node is null. XPath lookups go through getNodeList, which turns query exceptions
 * into null, and getSingleNode and getChildNodeText build on it. ensureNodeExists combines
 * getDepth, getNextNode and getSingleNode to walk a slash path from a node, creating any missing
 * elements.
 */
using System.Xml;

namespace Fendania.CommonUtils
{
	public class XMLUtils
	{
		public static XmlDocument getXMLFromString(string XMLString)
		{
			var x = new XmlDocument();
			// RemoveBom strips a leading byte order mark and NUL characters before parsing.
			x.LoadXml(Common.RemoveBom(XMLString));
			return x;
		}

		public static XmlNode getRootElement(XmlDocument doc)
		{
			XmlNode Root = null;
			bool found = false;
			bool eof = false;
			// The loop steps over top-level siblings such as the declaration or comments until the
			// first element, and returns null if none is found.
			XmlNode worknode = doc.FirstChild;
			while (!found && !eof)
			{
				if (worknode != null && worknode.NodeType == XmlNodeType.Element)
				{
					found = true;
					Root = worknode;
				}
				else
				{
					if (worknode != null)
					{
						worknode = worknode.NextSibling;
					}

					eof = worknode == null;
				}
			}

			return Root;
		}

		public static XmlNodeList getNodeList(XmlNode Node, string XPath)
		{
			if (Node != null)
			{
				// An invalid XPath expression yields null rather than an exception.
				try
				{
					return Node.SelectNodes(XPath);
				}
				catch
				{
				}
			}

			return null;
		}

		public static XmlNode getSingleNode(XmlNode Node, string XPath)
		{
			if (Node != null)
			{
				var NodeList = getNodeList(Node, XPath);
				if (NodeList != null && NodeList.Count > 0)
				{
					return NodeList[0];
				}
			}

			return null;
		}

        public enum TextElems
        {
            TextOnly,
            CDataOnly,
            TextCData,
        }
        public static string getNodeText(XmlNode Node, TextElems ElemTypes = TextElems.TextCData)
		{
			var S = "";
			if (Node != null)
			{
				foreach (XmlNode subnode in Node.ChildNodes)
				{
                    // Only direct children count, so text inside nested elements is skipped.
                    // TextCData concatenates text and CDATA in document order.
                    if (subnode.NodeType == XmlNodeType.Text && (ElemTypes == TextElems.TextOnly || ElemTypes == TextElems.TextCData) || subnode.NodeType == XmlNodeType.CDATA && (ElemTypes == TextElems.CDataOnly || ElemTypes == TextElems.TextCData))
					{
						S = S + subnode.Value;
					}
				}
			}

			return S;
		}

		public static string getChildNodeText(XmlNode Node, string childName,
			TextElems ElemTypes = TextElems.TextCData)
		{
			var S = "";
			if (Node != null && childName != "")
			{
				// Each child matching the name adds its text, so two <a>x</a><a>y</a> children
				// give "xy".
				XmlNodeList NodeList = getNodeList(Node, "./" + childName);
				if (NodeList == null) return S;
				foreach (XmlNode subnode in NodeList)
				{
					S = S + getNodeText(subnode, ElemTypes);
				}
			}

			return S;
		}

		public static string getNodeAttribute(XmlNode Node, string Attribute)
		{
			var S = "";
			if (Node != null)
			{
				XmlAttributeCollection Attributes = Node.Attributes;
				if (Attributes != null)
				{
					XmlNode att = Attributes.GetNamedItem(Attribute);
					if (att != null)
					{
						// A missing attribute and an empty one both give "".
						S = att.Value;
					}
				}
			}

			return S;
		}

		public static void removeNodeAttribute(XmlNode Node, string Attribute)
		{
			if (Node != null)
			{
				XmlAttributeCollection Attributes = Node.Attributes;
				if (Attributes != null)
				{
					Attributes.RemoveNamedItem(Attribute);
				}
			}
		}

		public static string getNodeName(XmlNode Node)
		{
			if (Node != null)
			{
				switch (Node.NodeType)
                {
					case XmlNodeType.Text:
						return "text()";
					case XmlNodeType.CDATA:
						return "CDATASection()";
					case XmlNodeType.Comment:
						return "comment()";
					case XmlNodeType.ProcessingInstruction:
						// A processing instruction named "pi" yields processing-instruction("pi").
						return "processing-instruction(\"" + Node.Name + "\")";
					case XmlNodeType.Document:
						return "DocumentType()";
					default:
						return Node.Name;
				}
			}
			else
			{
				return "";
			}
		}

		public static XmlNodeType getNodeType(XmlNode Node)
		{
			if (Node != null)
			{
				return Node.NodeType;
			}
			else
			{
				return XmlNodeType.None;
			}
		}

		public static XmlNode addRootNode(XmlDocument doc, string name)
		{
			if (doc != null)
			{
				return doc.AppendChild(doc.CreateElement(name));
			}
			else
			{
				return null;
			}
		}

		public static XmlNode addNode(XmlDocument doc, XmlNode node, string name)
		{
			if (doc != null && node != null)
			{
				return node.AppendChild(doc.CreateElement(name));
			}
			else
			{
				return null;
			}
		}

		public static XmlNode addTextNode(XmlDocument doc, XmlNode node, string name, string text)
		{
			XmlNode Result = null;
			if (doc != null && node != null)
			{
				XmlNode CreatedNode = addNode(doc, node, name);
				CreatedNode.AppendChild(doc.CreateTextNode(text));
				Result = CreatedNode;
			}

			return Result;
		}

		/// <summary>
		/// Adds the named element even when cData is empty; it then has no children.
		/// </summary>
		public static XmlNode addCDataNode(XmlDocument doc, XmlNode  node,
			string name, string cData)
		{
			XmlNode Result = null;
			if (doc != null && node != null)
            {
				XmlNode newNode = addNode(doc, node, name);
				if (cData != "")
				{
					// "]]>" would end the CDATA section early, so it is split with a space.
					// Failures creating the section are ignored, which leaves the element empty.
					cData = cData.Replace("]]>", "]] >");
					try
					{
						newNode.AppendChild(doc.CreateCDataSection(cData));
					}
					catch
					{}
				}
				Result = newNode;
			}

			return Result;
		}

		public static XmlNode addAttribute(XmlDocument doc, XmlNode node,
			string name, string value)
		{
			XmlNode Result = null;
			if (doc != null && node != null)
			{
				Result = doc.CreateAttribute(name);
				Result.Value = value;
				// SetNamedItem replaces an existing attribute with the same name.
				node.Attributes.SetNamedItem(Result);
			}

			return Result;
		}

		public static void setNodeText(XmlDocument doc, XmlNode node, string text)
		{
			if (doc != null && node != null)
            {
				if (node.HasChildNodes)
				{
					XmlNodeList childElems = node.ChildNodes;
					// The loop runs backwards because the child list is live, and removing an item
					// shifts later indexes. Element children are kept.
					for (int i = childElems.Count - 1; i >= 0; i--)
					{
						if (childElems[i].NodeType == XmlNodeType.Text ||
							childElems[i].NodeType == XmlNodeType.CDATA)
						{
							node.RemoveChild(childElems[i]);
						}
					}
				}

				node.AppendChild(doc.CreateTextNode(text));
			}
		}

		/// <summary>
		/// Counts slashes in an absolute path: "/a/b" gives 2. Paths that do not start with "/", or
		/// that end with "/", give -1. "/" alone gives -1.
		/// </summary>
		public static int getDepth(string path)
		{
			int result = -1;
			path = path.Trim();
			if (path.StartsWith("/") && !path.EndsWith("/"))
            {
				result = 0;
				for (int i = 0; i < path.Length; i++)
				{
					if (path[i] == '/')
					{
						result += 1;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns the first segment after the leading character, up to the next "/": "/a/b" gives
		/// "a". The rest of the path is not returned to the caller.
		/// </summary>
		public static string getNextNode(string path)
		{
			string result = "";
			bool foundEnd;
			int c;
			if (path.Length > 1)
			{
				c = 2;
				foundEnd = false;
				while (!foundEnd && c <= path.Length)
				{
						if (path[c-1] != '/')
						{
						result = result + path[c-1];
						c += 1;
						}
						else
						{
							foundEnd = true;
						}
				}

				if (foundEnd)
				{
					path = path.Substring(c - 1);
				}
				else
				{
					path = "";
				}
			}

			return result;
		}

		public static XmlNode ensureNodeExists(XmlDocument doc, XmlNode node, string path)
		{
			XmlNode Result = null;
			if (doc != null && node != null)
            {
				int depth = getDepth(path);
				// When the node's parent is the document, the walk starts at the document, so the
				// path's first segment can match the root element itself.
				if (node.ParentNode != null && node.ParentNode.NodeType != XmlNodeType.Element)
				{
					Result = node.ParentNode;
				}
				else
				{
					Result = node;
				}

				XmlNode lastNode = null;

				// The loop does not run for depth -1, and the start node is returned.
				for (int i = 1; i <= depth; i++)
				{
					string nodeName = getNextNode(path);
					// Drops the leading slash and the segment. For example, with a document whose
					// root is <cfg> and path "/cfg/db", the first pass finds cfg and leaves "/db".
					// The second pass creates db under cfg if it is missing.
					path = path.Substring(nodeName.Length + 1);
					lastNode = Result;
					Result = getSingleNode(Result, nodeName);
					if (Result == null)
					{
						Result = lastNode.AppendChild(doc.CreateElement(nodeName));
					}
				}
			}

			return Result;
		}

		public static void changeNodeText(XmlNode node, string text)
		{
			if (node != null)
			{
				bool found = false;

				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (childNode.NodeType == XmlNodeType.Text || childNode.NodeType == XmlNodeType.CDATA)
					{
						// Every text and CDATA child is overwritten, so mixed content repeats the
						// text. A node without any gets one new text node.
						childNode.Value = text;
						found = true;
					}
				}

				if (!found)
				{
					XmlNode textNode = node.OwnerDocument.CreateTextNode(text);
					node.AppendChild(textNode);
				}
			}
		}

		public static void updateOrAddChildNodeText(XmlDocument doc, XmlNode node,
			string name, string text)
		{
			if (node != null && name != "")
            {
				// Only the first matching child is updated. Otherwise a new child is appended
				// through addTextNode.
				XmlNode ChildNode = getSingleNode(node, "./" + name);
				if (ChildNode != null)
				{
					changeNodeText(ChildNode, text);
				}
				else
				{
					addTextNode(doc, node, name, text);
				}
			}
		}


        // Helper functions

        // Function getLocaleValues extracts country and language information from
        // a string of the form Lang-Country. It's assumed that Country is an ISO
        // two-character country code, and that Locale is a correctly formed string.
        public static void getLocaleValues(string Locale, out string Language, out string Country)
        {
            // "en-US" gives "en" and "US". "en" or "en-U" gives an empty country.
            if (Locale.Length >= 2)
            {
                Language = Locale.Substring(0, 2);
            }
            else
            {
                Language = "";
            }
            if (Locale.Length >= 5)
            {
                Country = Locale.Substring(3, 2);
            }
            else
            {
                Country = "";
            }
        }

        // Function LangCountry returns concatenated locale string from given locale parts
        public static string LangCountry(string Lang, string Country)
        {
            if (Country == "")
            {
                return Lang;
            }
            else
            {
                return Lang + "-" + Country;
            }
        }


        public static string RemoveXMLInvalidChars(string Text)
        {
            var Result = new System.Text.StringBuilder();
            for (int i = 0; i < Text.Length; i++)
            {
                // Characters that XML forbids are dropped. A valid high/low surrogate pair is
                // copied as two characters, and i++ skips the low half. A lone surrogate is
                // dropped.
                if (XmlConvert.IsXmlChar(Text[i]))
                    Result.Append(Text[i]);
                else if (i + 1 < Text.Length && XmlConvert.IsXmlSurrogatePair(Text[i + 1], Text[i]))
                    Result.Append(Text, i++, 2);
            }
            return Result.ToString();
        }
    }
}
