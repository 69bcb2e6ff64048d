/*
 * Runs the converter's Main on files in the temp folder for both directions and for a malformed
 * formula. Helpers build Math Editor row stacks and text equations by hand.
 */
using System.IO;
using System.IO.Compression;
using System.Xml;
using it.fendania.MateMitica.Converter;
using Xunit;

public class ConverterProgramTests
{
    static string Temp(string name)
    {
        return Path.Combine(Path.GetTempPath(), name);
    }

    // a Math Editor row stack, one EquationRow for each row of equations
    public static string Stack(params string[] rows)
    {
        // Rows are joined with close-and-reopen tags, so two arguments give two EquationRow
        // elements inside one ChildRows.
        return "<RowContainer><ChildRows><EquationRow><ChildEquations>" + string.Join("</ChildEquations></EquationRow><EquationRow><ChildEquations>", rows) + "</ChildEquations></EquationRow></ChildRows></RowContainer>";
    }

    public static string Text(string text)
    {
        return "<TextEquation><Text>" + text + "</Text><Formats>0</Formats></TextEquation>";
    }

    [Fact]
    public void LatexFileBecomesMedArchive()
    {
        File.WriteAllText(Temp("half.tex"), "$$\\frac{1}{2}$$");

        // The .med output is a zip archive with a single entry named after the input, with .xml in
        // place of .tex.
        Assert.Equal(0, Program.Main(new[] { Temp("half.tex"), Temp("half.med") }));

        using (var archive = new ZipArchive(File.OpenRead(Temp("half.med"))))
        {
            var entry = Assert.Single(archive.Entries);
            Assert.Equal("half.xml", entry.FullName);
            var doc = new XmlDocument();
            doc.Load(entry.Open());
            Assert.NotNull(doc.SelectSingleNode("/EquationRoot//DivRegular"));
        }
    }

    [Fact]
    public void MathEditorXmlBecomesLatexDocument()
    {
        // A DivRegular holding two stacks, numerator "1" then denominator "3".
        File.WriteAllText(Temp("third.xml"), "<EquationRoot>" + Stack("<DivRegular>" + Stack(Text("1")) + Stack(Text("3")) + "</DivRegular>") + "</EquationRoot>");

        Assert.Equal(0, Program.Main(new[] { Temp("third.xml"), Temp("third.tex") }));

        string latex = File.ReadAllText(Temp("third.tex"));
        Assert.Contains("\\begin{document}", latex);
        // Each part of the fraction is wrapped in an extra pair of braces, giving {{1}} and {{3}}.
        Assert.Contains("\\frac{{1}}{{3}}", latex);
    }

    [Fact]
    public void MalformedFormulaIsReportedWithExitCode1()
    {
        File.WriteAllText(Temp("bad.tex"), "$$a}$$");
        var error = new StringWriter();
        // Standard error goes to a writer so the message Main prints can be checked.
        System.Console.SetError(error);

        Assert.Equal(1, Program.Main(new[] { Temp("bad.tex"), Temp("bad.xml") }));

        // "a}" has a closing brace with no opening one.
        Assert.Contains("LATEX invalid or malformed", error.ToString());
    }
}
