/*
 * Implements Generator by cutting the formula text out of a LaTeX document and passing it to
 * Parser. On success the parse result fields are copied, and a second parse of the same kernel
 * supplies the reading. On a parse failure the intermediate data, the exception and the failing
 * method name, prefixed with "Parser.", are kept. Any exception is caught and returned inside the
 * result instead of being thrown.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace it.fendania.MateMitica.Converter
{
    #region ===== XMLGENERATOR =====
    public class XMLGenerator : Generator
    {
        private string latexDocumentKernel;

        /// <summary>
        /// Shared with GetLatexKernel, which writes lastMethodName into it, so Generate must create
        /// it first. Each call creates a new object, so results returned earlier are not changed.
        /// </summary>
        private GeneratorResult result;

        public GeneratorResult Generate(string latex, string langCode)
        {
            result = new GeneratorResult();

            try
            { 
                latexDocumentKernel = this.GetLatexKernel(latex);

                Parser parser = new Parser();
                GeneratorResult parsed = parser.Parse(latexDocumentKernel, langCode);

                if (parsed.ok)
                {
                    result.ok = true;
                    result.result = parsed.result;
                    result.partialResult = parsed.partialResult;
                    result.intermediate = parsed.intermediate;

                    // read from kernel not from latexCode with textmanager inside
                    parsed = parser.Parse(this.latexDocumentKernel, langCode);

                    result.reading = parsed.reading;
                    result.lastMethodName = "";
                    result.exception = null;
                }
                else
                {
                    result.ok = false;
                    result.result = "";
                    result.partialResult = "";
                    result.intermediate = parsed.intermediate;
                    result.reading = "";
                    result.lastMethodName = "Parser." + parsed.lastMethodName;
                    result.exception = parsed.exception;
                }
            }
            catch(Exception ex)
            {
                result.ok = false;
                result.result = "";
                result.partialResult = "";
                result.intermediate = "";
                result.reading = "";
                // The catch path clears lastMethodName, including the value GetLatexKernel set.
                result.lastMethodName = "";
                result.exception = ex;
            }

            return result;
        }

        private string GetLatexKernel(string latexDocument)
        {
            result.lastMethodName = "GetLatexKernel";

            // Singleline lets "." match line breaks. The lookarounds keep the $$ out of each
            // match, the lazy ".*?" stops at the nearest following $$, and a $$ may end one match
            // and begin the next. The matches are joined with nothing between them.
            Regex regex = new Regex("(?<=\\$\\$).*?(?=\\$\\$)", RegexOptions.Singleline);
            MatchCollection matches = regex.Matches(latexDocument);
            StringBuilder kernel = new StringBuilder();

            Console.WriteLine("HELLO");

            foreach (Match match in matches)
            {
                Console.WriteLine("MATCH VALUE: " + match.Value);
                kernel.Append(match.Value);
            }

            string kernelString = kernel.ToString();

            if (kernelString == "" && latexDocument.Length > 0) // no document style: only three dots
            {
                kernelString = latexDocument;
            }

            // to remove latex multiformula (new line =>> character)
            kernelString = kernelString.Replace(Environment.NewLine + "\\\\" + Environment.NewLine, Environment.NewLine);

            return kernelString;
        }

    }
    #endregion
}
