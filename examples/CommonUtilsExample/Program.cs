/*
 * Each read in the second block looks for a node or attribute that the first block wrote into the
 * same document, so moving or dropping a write changes what the later lines print.
 */
using System;
using System.Xml;
using Fendania.CommonUtils;

namespace CommonUtilsExample
{
    // Example: builds a small document with XMLUtils, reads it back, and uses the string helpers of Common.
    public static class Program
    {
        public static void Main()
        {
            var doc = new XmlDocument();
            XmlNode root = XMLUtils.addRootNode(doc, "settings");
            // The path starts at the "settings" root added on the line above, so the window node
            // sits under that root.
            XmlNode window = XMLUtils.ensureNodeExists(doc, root, "/settings/window");
            XMLUtils.updateOrAddChildNodeText(doc, window, "width", "800");
            XMLUtils.addAttribute(doc, window, "state", "maximized");
            XMLUtils.addCDataNode(doc, root, "note", "<b>bold</b>");
            Console.WriteLine(doc.OuterXml);

            XmlNode found = XMLUtils.getSingleNode(doc, "/settings/window");
            Console.WriteLine("width: " + XMLUtils.getChildNodeText(found, "width"));
            Console.WriteLine("state: " + XMLUtils.getNodeAttribute(found, "state"));
            Console.WriteLine("note: " + XMLUtils.getChildNodeText(root, "note"));

            // AddBom is applied to the greeting text before it is parsed, so getXMLFromString
            // receives the marked string, not the bare XML.
            XmlDocument loaded = XMLUtils.getXMLFromString(Common.AddBom("<greeting lang=\"en\">hello</greeting>"));
            Console.WriteLine("loaded: " + XMLUtils.getRootElement(loaded).Name + " = " + XMLUtils.getNodeText(XMLUtils.getRootElement(loaded)));
            Console.WriteLine("cleaned: " + XMLUtils.RemoveXMLInvalidChars("bell\u0007 gone"));
            // This line and the next pass the same fallback of -1 and differ only in the input,
            // "42" versus "4x2" with a letter inside.
            Console.WriteLine("StrToIntDef(\"42\", -1) = " + Common.StrToIntDef("42", -1));
            Console.WriteLine("StrToIntDef(\"4x2\", -1) = " + Common.StrToIntDef("4x2", -1));
        }
    }
}
