/*
 * Tests of XMLUtils and Common. They build a document node by node and read it back, and check
 * path creation, add-or-update of child text, text versus CDATA reading and root lookup. They also
 * cover locale splitting, the BOM and number helpers, and removal of characters that XML does not
 * allow.
 */
using System.Xml;
using Fendania.CommonUtils;
using Xunit;

public class CommonUtilsTests
{
    [Fact]
    public void DocumentBuiltWithXmlUtilsReadsBack()
    {
        var doc = new XmlDocument();
        XmlNode root = XMLUtils.addRootNode(doc, "settings");
        XmlNode window = XMLUtils.ensureNodeExists(doc, root, "/settings/window");
        XMLUtils.updateOrAddChildNodeText(doc, window, "width", "800");
        XMLUtils.addAttribute(doc, window, "state", "maximized");

        // The serialized XML gets a BOM before parsing, so this also checks that getXMLFromString
        // reads text starting with a BOM.
        XmlDocument loaded = XMLUtils.getXMLFromString(Common.AddBom(doc.OuterXml));

        XmlNode found = XMLUtils.getSingleNode(loaded, "/settings/window");
        Assert.Equal("800", XMLUtils.getChildNodeText(found, "width"));
        Assert.Equal("maximized", XMLUtils.getNodeAttribute(found, "state"));
    }

    [Fact]
    public void EnsureNodeExistsMakesAMissingPathOnce()
    {
        var doc = new XmlDocument();
        XmlNode root = XMLUtils.addRootNode(doc, "settings");

        // Both missing levels, window and size, are made under root, and the node returned is the
        // deepest one.
        XmlNode made = XMLUtils.ensureNodeExists(doc, root, "/settings/window/size");

        Assert.Equal("size", made.Name);
        // A second call on the same path returns the same node and adds nothing, as the serialized
        // document shows.
        Assert.Same(made, XMLUtils.ensureNodeExists(doc, root, "/settings/window/size"));
        Assert.Equal("<settings><window><size /></window></settings>", doc.OuterXml);
        // A path without a leading slash gives depth -1.
        Assert.Equal(-1, XMLUtils.getDepth("settings/window"));
    }

    [Fact]
    public void ChildTextIsAddedThenUpdated()
    {
        var doc = new XmlDocument();
        XmlNode root = XMLUtils.addRootNode(doc, "settings");

        XMLUtils.updateOrAddChildNodeText(doc, root, "width", "800");
        // The second call replaces the text instead of adding a second width element.
        XMLUtils.updateOrAddChildNodeText(doc, root, "width", "1024");

        Assert.Equal("<settings><width>1024</width></settings>", doc.OuterXml);

        XMLUtils.addCDataNode(doc, root, "note", "old");
        // A child holding CDATA is updated too; only the text read back is checked.
        XMLUtils.updateOrAddChildNodeText(doc, root, "note", "new");
        Assert.Equal("new", XMLUtils.getChildNodeText(root, "note"));
    }

    [Fact]
    public void TextAndCDataAreReadAndReplacedByKind()
    {
        var doc = new XmlDocument();
        XmlNode root = XMLUtils.addRootNode(doc, "note");
        root.AppendChild(doc.CreateTextNode("plain "));
        // The content contains "]]>", which the read-back below shows split to "]] >" so the CDATA
        // section is not ended early.
        XMLUtils.addCDataNode(doc, root, "code", "a]]>b");
        root.AppendChild(doc.CreateCDataSection("<cdata>"));

        Assert.Equal("plain ", XMLUtils.getNodeText(root, XMLUtils.TextElems.TextOnly));
        Assert.Equal("<cdata>", XMLUtils.getNodeText(root, XMLUtils.TextElems.CDataOnly));
        // TextOnly and CDataOnly pick out root's direct text or CDATA children. The default joins
        // both in document order and leaves out the code child's content.
        Assert.Equal("plain <cdata>", XMLUtils.getNodeText(root));
        Assert.Equal("a]] >b", XMLUtils.getChildNodeText(root, "code"));

        // setNodeText replaces root's own text and CDATA children with one text node but keeps the
        // code element, as the expected XML shows.
        XMLUtils.setNodeText(doc, root, "new");

        Assert.Equal("<note><code><![CDATA[a]] >b]]></code>new</note>", doc.OuterXml);
    }

    [Fact]
    public void RootElementIsFoundPastDeclarationAndComment()
    {
        // The declaration and the comment come before the element, so getRootElement has to pass
        // over children that are not elements.
        XmlDocument doc = XMLUtils.getXMLFromString("<?xml version=\"1.0\"?><!-- settings --><settings />");

        Assert.Equal("settings", XMLUtils.getRootElement(doc).Name);
    }

    [Fact]
    public void LocaleIsSplitAndJoined()
    {
        string language, country;
        XMLUtils.getLocaleValues("it-CH", out language, out country);
        Assert.Equal("it", language);
        Assert.Equal("CH", country);
        Assert.Equal("it-CH", XMLUtils.LangCountry(language, country));

        // Without a hyphen the whole value is the language and the country is empty, and
        // LangCountry then leaves out the hyphen.
        XMLUtils.getLocaleValues("en", out language, out country);
        Assert.Equal("en", language);
        Assert.Equal("", country);
        Assert.Equal("en", XMLUtils.LangCountry(language, country));
    }

    [Fact]
    public void StringHelpersKeepTheirBounds()
    {
        string bom = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetPreamble());
        // AddBom also drops the NUL character, so "te\0xt" becomes the BOM followed by "text".
        Assert.Equal(bom + "text", Common.AddBom("te\0xt"));
        Assert.Equal("text", Common.RemoveBom(Common.AddBom("text")));
        // "x7" is not a number, so the default 7 comes back.
        Assert.Equal(7, Common.StrToIntDef("x7", 7));
        // Normalize clamps into the range 1 to 10, so -5 rises to 1 and 50 falls to 10.
        Assert.Equal(1, Common.Normalize(-5, 1, 10));
        Assert.Equal(5, Common.Normalize(5, 1, 10));
        Assert.Equal(10, Common.Normalize(50, 1, 10));
    }

    [Fact]
    public void InvalidXmlCharactersAreDropped()
    {
        // The surrogate pair for U+1D11E and the tab stay, while the U+0001 control character and
        // the lone high surrogate at the end are removed.
        Assert.Equal("a\U0001D11Eb\tc", XMLUtils.RemoveXMLInvalidChars("a\U0001D11Eb\u0001\tc\uD800"));
    }
}
