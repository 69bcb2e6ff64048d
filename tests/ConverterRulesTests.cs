/*
 * Tests single LaTeX constructs through XMLGenerator. Each test checks the Math Editor element
 * produced, the LaTeX that UsePureLatex brings back and parts of the reading. Further tests check
 * the refusal of a system without its brace, LaTeX given to LatexGenerator, and FixLatex
 * rewriting.
 */
using System.Xml;
using it.fendania.MateMitica.Converter;
using Xunit;

public class ConverterRulesTests
{
    /// <summary>
    /// Holds the last ToXml result so a test can check its reading after loading the document; all
    /// tests of the class share it.
    /// </summary>
    static GeneratorResult result;

    // the Math Editor document of a formula, kept in result, then loaded
    static XmlDocument ToXml(string latex)
    {
        result = new XMLGenerator().Generate(latex, "en");
        // A failed conversion fails the test with the name of the method that stopped.
        Assert.True(result.ok, result.lastMethodName);
        var doc = new XmlDocument();
        doc.LoadXml(result.result);
        return doc;
    }

    static string BackToLatex(XmlDocument doc)
    {
        return new LatexGenerator { UsePureLatex = true }.Generate(doc.OuterXml, "en").result;
    }

    [Fact]
    public void UnbalancedBracketsBecomeTextBalancedOnesABracket()
    {
        // A closing bracket without a partner stays as plain text "a)".
        XmlNodeList texts = ToXml("a)").SelectNodes("//TextEquation/Text");
        Assert.Equal(1, texts.Count);
        Assert.Equal("a)", texts[0].InnerText);

        XmlDocument doc = ToXml("\\left(a+b\\right)");
        XmlNodeList signs = doc.SelectNodes("//LeftRightBracket/parameters/BracketSignType");
        Assert.Equal("LeftRound", signs[0].InnerText);
        Assert.Equal("RightRound", signs[1].InnerText);
        // The bracket content gets its own braces on the way back.
        Assert.Equal("\\left({a+b}\\right)", BackToLatex(doc));
    }

    [Fact]
    public void RootWithIndexBecomesNRoot()
    {
        XmlDocument doc = ToXml("\\sqrt[3]{8}");
        XmlNodeList rows = doc.SelectNodes("//nRoot/RowContainer");
        Assert.Equal("8", rows[0].SelectSingleNode(".//Text").InnerText);
        // The radicand is the first RowContainer and the index the second, and LaTeX puts the
        // index in square brackets.
        Assert.Equal("3", rows[1].SelectSingleNode(".//Text").InnerText);
        Assert.Equal("\\sqrt[3]{{8}}", BackToLatex(doc));

        // Without an index the root becomes a SquareRoot.
        Assert.NotNull(ToXml("\\sqrt{8}").SelectSingleNode("//SquareRoot"));
    }

    [Fact]
    public void OperatorsBecomeSignsWithTheirLimits()
    {
        XmlDocument sum = ToXml("\\sum_{i=1}^{n}{i}");
        Assert.Equal("Sum", sum.SelectSingleNode("//SignBottomTop/parameters/SignCompositeSymbol").InnerText);
        // Each limit comes back braced twice, as in {{i=1}}, while the body is braced once.
        Assert.Equal("\\sum_{{i=1}}^{{n}}{i}", BackToLatex(sum));

        XmlDocument integral = ToXml("\\int{x}");
        Assert.Equal("Integral", integral.SelectSingleNode("//SignSimple/parameters/SignCompositeSymbol").InnerText);
        Assert.Equal("\\int{x}", BackToLatex(integral));

        XmlDocument limit = ToXml("\\lim_{x\\to 0}{x}");
        // \lim becomes a CompositeBottom whose row holds the text "lim"; only the start of its
        // LaTeX is checked.
        Assert.Equal("lim", limit.SelectSingleNode("//CompositeBottom/RowContainer//Text").InnerText);
        Assert.StartsWith("\\lim_{", BackToLatex(limit));
    }

    [Fact]
    public void OperatorsKeepEverythingAfterTheirLimits()
    {
        Assert.NotNull(ToXml("\\sum_{i=1}^{n} \\frac{1}{i}").SelectSingleNode("//SignBottomTop//DivRegular"));
        // The fraction after the limits sits inside the sign, and the reading closes the sum only
        // after "end of fraction".
        Assert.Matches("sum from .*fraction; +1; +over; +i; +end of fraction; +end of sum", result.reading);

        Assert.NotNull(ToXml("\\int_0^1 \\sqrt{x} dx").SelectSingleNode("//SignBottomTop//SquareRoot"));

        XmlDocument limit = ToXml("\\lim_{n \\to \\infty} \\frac{1}{n} = 0");
        // After \lim, "= 0" follows the fraction as a single text "=0", with the space dropped.
        Assert.NotNull(limit.SelectSingleNode("//DivRegular/following-sibling::TextEquation[Text='=0']"));
    }

    [Fact]
    public void SystemNeedsItsBrace()
    {
        XmlDocument doc = ToXml("\\left\\{\\begin{array}{l}x+y=1\\\\x-y=3\\end{array}\\right.");
        // The array rows split at \\ become two EquationRows inside the LeftBracket.
        XmlNodeList rows = doc.SelectNodes("//LeftBracket/RowContainer/ChildRows/EquationRow");
        Assert.Equal(2, rows.Count);
        Assert.Contains("\\begin{array}{l}{x+y=1} \\\\ {x-y=3}\\end{array}", BackToLatex(doc));

        GeneratorResult bare = new XMLGenerator().Generate("\\begin{array}{l}x\\\\y\\end{array}", "en");
        Assert.False(bare.ok);
        // Without \left\{ the array is refused, and the exception message names the missing
        // system.
        Assert.Contains("Equation without system", bare.exception.Message);

        ToXml("\\left\\{\\begin{array}{l}x\\\\y\\end{array} z\\right.");
        // Text after \end{array} but before \right. is read after the system ends.
        Assert.Matches("end of system; +z", result.reading);
    }

    [Fact]
    public void SymbolsBecomeCharactersAndComeBackAsCommands()
    {
        XmlDocument doc = ToXml("\\leq \\alpha");
        // Symbol commands become one text of Unicode characters, and the LaTeX generator turns
        // them back into the commands.
        Assert.Equal("≤α", doc.SelectSingleNode("//TextEquation/Text").InnerText);
        string latex = BackToLatex(doc);
        Assert.Contains("\\leq", latex);
        Assert.Contains("\\alpha", latex);

        XmlDocument bar = ToXml("\\overline{AB}");
        // \overline becomes a Decorated with a Bar at the Top position.
        Assert.Equal("Bar", bar.SelectSingleNode("//Decorated/parameters/DecorationType").InnerText);
        Assert.Equal("Top", bar.SelectSingleNode("//Decorated/parameters/Position").InnerText);
        Assert.Contains("\\overline", BackToLatex(bar));
        // The decoration keeps both parts of its argument, the fraction and x, each braced
        // separately.
        Assert.Contains("\\vec{\\frac{{1}}{{2}}{x}}", BackToLatex(ToXml("\\vec{\\frac{1}{2}x}")));
    }

    [Fact]
    public void FixLatexBracesIndexesAndMarksOperators()
    {
        // FixLatex braces single-character indexes and drops the spaces around +.
        Assert.Equal("x^{2}+y^{2}", LatexUtilities.FixLatex("x^2 + y^2"));
        // A brace group straight after \lim, \sum or \int becomes a subscript.
        Assert.Equal("\\lim_{x}+\\sum_{i}+\\int_{x}", LatexUtilities.FixLatex("\\lim{x}+\\sum{i}+\\int{x}"));
        // The space after \alpha stays because it ends the command name, and a command used as an
        // index is braced whole.
        Assert.Equal("\\alpha x+e^{\\beta}", LatexUtilities.FixLatex("\\alpha x + e^\\beta"));

        GeneratorResult notXml = new LatexGenerator().Generate("x^{2}", "en");
        Assert.False(notXml.ok);
        // LatexGenerator expects Math Editor XML, so LaTeX input comes back with ok false and an
        // XmlException in the result.
        Assert.IsType<XmlException>(notXml.exception);
    }
}
