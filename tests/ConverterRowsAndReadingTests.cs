/*
 * Tests how rows pass through the LaTeX generator and back, and how \newline splits rows. They
 * also check the reading the XML generator builds, using dictionary words for English and bare
 * text for a language without a dictionary.
 */
using System.Xml;
using it.fendania.MateMitica.Converter;
using Xunit;
using static ConverterProgramTests;

public class ConverterRowsAndReadingTests
{
    [Fact]
    public void LatexGeneratorKeepsTheEndOfTheLastRow()
    {
        string xml = "<EquationRoot>" + Stack(Text("x") + "<SignSimple><parameters><SignCompositeSymbol>Integral</SignCompositeSymbol></parameters>" + Stack(Text("dx")) + "</SignSimple>") + "</EquationRoot>";

        // The document form puts the row inside $$ with an extra pair of braces and ends right
        // after \end{document}. UsePureLatex gives only the formula, without that outer pair.
        Assert.EndsWith("$${{x}\\int{dx}}$$\\end{document}", new LatexGenerator().Generate(xml, "en").result);
        Assert.Equal("{x}\\int{dx}", new LatexGenerator { UsePureLatex = true }.Generate(xml, "en").result);
    }

    [Fact]
    public void TwoRowLatexDocumentComesBackWithoutSystemEquation()
    {
        string latex = new LatexGenerator().Generate("<EquationRoot>" + Stack(Text("x"), Text("y")) + "</EquationRoot>", "en").result;

        GeneratorResult back = new XMLGenerator().Generate(latex, "en");

        Assert.True(back.ok);
        // The two rows of the generated document come back as one row of text, "xy", not as a
        // system.
        Assert.DoesNotContain("SYSTEMEQUATION", back.result);
        Assert.Contains("<Text>xy</Text>", back.result);
    }

    [Fact]
    public void NewlineStartsARowHoldingWhatFollows()
    {
        var doc = new XmlDocument();
        // \newline closes the row so far and starts a new one for what follows.
        doc.LoadXml(new XMLGenerator().Generate("$$a \\newline b$$", "en").result);

        XmlNodeList rows = doc.SelectNodes("/EquationRoot/RowContainer/ChildRows/EquationRow");
        Assert.Equal(2, rows.Count);
        Assert.Equal("a", rows[0].SelectSingleNode(".//Text").InnerText);
        Assert.Equal("b", rows[1].SelectSingleNode(".//Text").InnerText);
    }

    [Fact]
    public void TopLevelFractionIsReadWithTheDictionaryWords()
    {
        var words = new MathReadingText("en");
        string reading = new XMLGenerator().Generate("$$\\frac{a+1}{2} = \\sqrt{x}$$", "en").reading;

        int start = reading.IndexOf(words.GetStringFor("%STARTENTITY_FRAC%"));
        int middle = reading.IndexOf(words.GetStringFor("%ENTITY_FRAC_MIDDLE%"));
        int end = reading.IndexOf(words.GetStringFor("%ENDENTITY_FRAC%"));
        // The start word comes first, then the numerator read as "a plus 1", then the middle word
        // and the end word. The reading is shown if the order check fails.
        Assert.True(0 <= start && start < reading.IndexOf("a plus 1") && reading.IndexOf("a plus 1") < middle && middle < end, reading);
        Assert.Contains(words.GetStringFor("%STARTENTITY_SQRT%"), reading);
    }

    [Fact]
    public void LanguageWithoutDictionaryReadsBareText()
    {
        GeneratorResult result = new XMLGenerator().Generate("$$\\frac{a+1}{2}$$", "xx");

        Assert.True(result.ok);
        // With "xx" each part is read as its raw text between "; " separators, without words such
        // as "fraction".
        Assert.Contains(" a+1; ", result.reading);
        Assert.Contains(" 2; ", result.reading);
        Assert.DoesNotContain("fraction", result.reading);
    }
}
