/*
 * Converts one file between Math Editor XML and LaTeX from the command line, returning 0 on
 * success and 1 on a usage or conversion error. The input extension picks the direction. For LaTeX
 * input, the output extension picks between a .med file and formatted XML text.
 */
using System;

namespace it.fendania.MateMitica.Converter
{
    public static class Program
    {
        // LatexXmlConverters INPUT OUTPUT [LANGUAGE]: .xml (Math Editor) to LaTeX, anything else (LaTeX) to Math Editor XML or .med
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: LatexXmlConverters INPUT OUTPUT [LANGUAGE]");
                return 1;
            }

            bool fromXml = args[0].EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
            Generator generator = fromXml ? (Generator)new LatexGenerator() : new XMLGenerator();
            // The optional third argument is the language passed to the generator, and "en" is
            // used when it is absent.
            GeneratorResult result = generator.Generate(ConverterUtilities.ReadTextFile(args[0]), args.Length > 2 ? args[2] : "en");

            if (!result.ok)
            {
                // The error line is the name of the method that stopped, followed by the exception
                // message when one was kept.
                Console.Error.WriteLine(result.lastMethodName + (result.exception != null ? ": " + result.exception.Message : ""));
                return 1;
            }

            if (fromXml)
            {
                ConverterUtilities.WriteTextFile(args[1], result.result);
            }
            else
            {
                if (args[1].EndsWith(".med", StringComparison.OrdinalIgnoreCase))
                    ConverterUtilities.WriteMedFile(args[1], result.result);
                else
                    ConverterUtilities.WriteTextFile(args[1], LatexUtilities.FormatXml(result.result));
                // Only the LaTeX-to-XML direction prints the reading text to standard output.
                Console.WriteLine(result.reading);
            }

            return 0;
        }
    }
}
