/*
 * Converts an XML equation tree into LaTeX text. Generate loads the XML into inputDoc, and
 * MakeLatexBody picks the top rows with one of three XPath patterns. detect_math_element walks
 * each row's child elements by name, recursing through itself and goRecursive for nested rows.
 * GetOperatorLatex and AddBracket turn sign and bracket names into LaTeX commands. The shared
 * result field collects the output, the last method entered and any exception, and the finished
 * body is wrapped in a full document unless UsePureLatex is set.
 */
using System;
using System.Web;
using System.Linq;
using System.Xml;

namespace it.fendania.MateMitica.Converter
{
    /// <summary>
    /// Returned by Generate. ok is true only after a conversion finishes without an exception;
    /// partialResult is not set by the constructor, so it stays null until Generate assigns it.
    /// </summary>
    public class GeneratorResult { 
        public Boolean ok;
        public string result;
        public string partialResult;
        public string intermediate;
        public string reading;
        /// <summary>
        /// Each recursive method writes its own name here when it is entered, so after a failure it
        /// holds the most recently entered method, which is not always the one that threw.
        /// </summary>
        public string lastMethodName;
        public Exception exception;

        public GeneratorResult()
        {
            this.ok = false;
            this.result = "";
            this.intermediate = "";
            this.reading = "";
            this.lastMethodName = "";
            this.exception = null;
        }
    }

    public class LatexGenerator: Generator
    {
        /// <summary>
        /// Reused across calls; Generate reloads it on each call, replacing the previous content.
        /// </summary>
        XmlDocument inputDoc = new XmlDocument();
        
        public Boolean UsePureLatex = false;

        /// <summary>
        /// XPath tails that are prefixed with "." to search relative to a node. stackFromOperator
        /// expands to /RowContainer/ChildRows/EquationRow/ChildEquations and is used from an
        /// operator element; stackFromRowContainer starts one level lower, for nodes that are
        /// already RowContainer elements.
        /// </summary>
        static String stackFromChildRows = "/EquationRow/ChildEquations";
        static String stackFromRowContainer = "/ChildRows" + stackFromChildRows;
        static String stackFromOperator = "/RowContainer" + stackFromRowContainer;

        /// <summary>
        /// Replaced by Generate on each call and written by every recursive method, so one instance
        /// cannot run two conversions at once.
        /// </summary>
        GeneratorResult result;

        /// <summary>
        /// langCode is not read by this method. Any exception from loading or converting is caught,
        /// so callers check ok and exception instead of catching.
        /// </summary>
        public GeneratorResult Generate(string xmlString, string langCode)
        {
            result = new GeneratorResult();
            try
            {
                result.lastMethodName = "Generate";

                inputDoc.LoadXml(xmlString);
                string latex = MakeLatexBody(UsePureLatex);
                if (UsePureLatex){
                    //keep latex as is
                    result.partialResult = latex;
                    result.result = result.partialResult;
                }
                else
                {
                    result.partialResult = latex;
                    // In the non-pure mode each row is already wrapped in $${...}$$, and this
                    // places the body inside the document skeleton from LatexUtilities.
                    result.result = LatexUtilities.MakeLatexString(latex);
                }
                result.ok = true;
                
                // Cleared only on success, so after an exception it still names the method where
                // the walk stopped.
                result.lastMethodName = "";
                result.exception = null;
            }
            catch (Exception ex)
            {
                result.ok = false;
                result.result = "";
                result.partialResult = "";
                result.exception = ex;
            }
            
            return result;
        }

        /// <summary>
        /// The parameter shadows the UsePureLatex field; Generate passes the field's value, so both
        /// agree.
        /// </summary>
        private string MakeLatexBody(bool UsePureLatex)
        {
            result.lastMethodName = "MakeLatexBody";

            string latexBody = "";

            // First tries
            // EquationRoot/RowContainer/ChildRows/RowContainer/ChildRows/EquationRow/ChildEquations;
            // each match becomes one output row.
            XmlNodeList nodeList = inputDoc.DocumentElement.SelectNodes("/EquationRoot" + stackFromOperator);

            if (nodeList.Count == 0)
            {
                //try without the system header
                nodeList = inputDoc.DocumentElement.SelectNodes("/EquationRoot/RowContainer/ChildRows" + stackFromOperator);
            }

            if (nodeList.Count == 0){
                //OK try the latest system option
                nodeList = inputDoc.DocumentElement.SelectNodes("/EquationRoot/RowContainer/ChildRows");
            }

            if (nodeList.Count > 0)
            {
                // For two rows a and b in non-pure mode the body is "$${a}$$" + newline + "\\" +
                // newline + "$${b}$$".
                string rowSeparator = Environment.NewLine + @"\\" + Environment.NewLine;

                foreach (XmlNode childEquation in nodeList)
                {
                    Console.WriteLine("row!----------------");
                    //we are in a system of 1 or more equations: each row is converted on its own
                    if(!UsePureLatex) latexBody+="$${";
                    latexBody += detect_math_element(childEquation);
                    if(!UsePureLatex) latexBody+="}$$";
                    latexBody += rowSeparator;
                }


                // Removes only the trailing separator; with no matching nodes the body stays empty
                // and this is skipped.
                if (latexBody.Length >= rowSeparator.Length)
                {
                    //remove the last row separator
                    latexBody = latexBody.Substring(0, latexBody.Length - rowSeparator.Length);
                }

            }

            return latexBody;
        }

        /// <summary>
        /// recursive detection of special math symbols - get a childEquation and parse it
        /// </summary>
        private string detect_math_element(XmlNode childEquation)
        {
            result.lastMethodName = "detect_math_element";

            string childLatex = "";

            foreach (XmlNode child in childEquation.ChildNodes)
            {
                Console.WriteLine("child " + child.Name);
                 
                if (child.Name == "TextEquation")
                {

                    // Both Text and Formats must exist; if either is missing, SelectSingleNode
                    // returns null, the InnerText access throws, and Generate reports the failure.
                    String mainText = child.SelectSingleNode("Text").InnerText;
                    String format = child.SelectSingleNode("Formats").InnerText;
                   
                    if (!String.IsNullOrEmpty(mainText))
                    {
                        //special Latex cases
                        if (LatexUtilities.isOperator(mainText))
                        {
                            //special functions: put \ in front of then
                            childLatex += "\\" + mainText + " ";
                        }
                        else
                        {
                            //just symbolize characters
                            mainText = LatexUtilities.SymbolyzeSpecialCharacters(mainText);
                            // For example "×" becomes " \times ", is trimmed to "\times" and is
                            // emitted as "{\times}".
                            childLatex += "{" + mainText + "}";
                        }
                       
                        Console.WriteLine("----- INNERWW " + mainText);
                    }
                }
                else if (child.Name == "DivRegular" || child.Name == "DivSlanted")
                {
                    // \sfrac needs the xfrac package, which the document skeleton loads.
                    if (child.Name == "DivRegular") { childLatex += @"\frac"; }
                    else                            { childLatex += @"\sfrac"; }
                    // Each RowContainer becomes one brace group, so two containers give
                    // \frac{numerator}{denominator}.
                    foreach (XmlNode child2 in child.SelectNodes("./RowContainer"))//this could be split in more rows
                    {
                        childLatex += @"{";
                        childLatex += goRecursive(child2, true);
                        childLatex += @"}";
                    }


                }
                else if (child.Name == "SquareRoot")
                {
                    childLatex += @"\sqrt{";
                    childLatex += goRecursive(child, false);
                    childLatex += @"}";
                }
                else if (child.Name == "nRoot")
                {
                    // grandChildren[0] is the radicand and grandChildren[1] the index. Only the
                    // first TextEquation text of the index row is used, so index 3 over x gives
                    // \sqrt[3]{{x}}.
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    string index = LatexUtilities.SymbolyzeSpecialCharacters(grandChildren[1].SelectSingleNode("./TextEquation/Text").InnerText).Trim();
                    childLatex += @"\sqrt[" + index + "]{";
                    childLatex += detect_math_element(grandChildren[0]);
                    childLatex += @"}";
                }
                else if (child.Name == "SignSimple")
                {
                    string signType = child.SelectSingleNode("parameters").SelectSingleNode("SignCompositeSymbol").InnerText;
                    string signLatex = GetOperatorLatex(signType);
                    // Only Sum and Integral produce a command; for any other sign the whole
                    // element, contents included, is left out.
                    if (signLatex != "") {
                        childLatex += signLatex;

                        childLatex += goRecursive(child, false);//this could be split in more rows
                    }
                }
                else if (child.Name == "SignSub")
                {
                    string signType = child.SelectSingleNode("parameters").SelectSingleNode("SignCompositeSymbol").InnerText;
                    string signLatex = GetOperatorLatex(signType);
                    if (signLatex != "")
                    {
                        childLatex += signLatex;
                    }
                    // Row 1 is the subscript and row 0 the body that follows, so a Sum with rows x
                    // and i=1 gives \sum_{{i=1}}{x}. A sign that is not recognised still emits the
                    // subscript and the body.
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    childLatex += "_{";
                    Console.WriteLine("----- child " + grandChildren[1].Name);
                    childLatex += detect_math_element(grandChildren[1]);
                    childLatex += "}";
                    childLatex += detect_math_element(grandChildren[0]);
                }
                else if (child.Name == "SignSuper")
                {
                    string signType = child.SelectSingleNode("parameters").SelectSingleNode("SignCompositeSymbol").InnerText;
                    string signLatex = GetOperatorLatex(signType);
                    if (signLatex != "")
                    {
                        childLatex += signLatex;
                    }
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    childLatex += "^{";
                    Console.WriteLine("----- child " + grandChildren[1].Name);
                    childLatex += detect_math_element(grandChildren[1]);
                    childLatex += "}";
                    childLatex += detect_math_element(grandChildren[0]);
                }
                else if (child.Name == "SignBottomTop")
                {
                    // Same pattern as SignSub with an extra upper limit: row 1 goes under the
                    // sign, row 2 over it and row 0 after, for example \int_{{a}}^{{b}}{f}.
                    string signType = child.SelectNodes("./parameters/SignCompositeSymbol")[0].InnerText;
                    string signLatex = GetOperatorLatex(signType);
                    if (signLatex != "")
                    {
                        childLatex += signLatex;
                    }
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    childLatex += "_{";
                    Console.WriteLine("----- child " + grandChildren[1].Name);
                    childLatex += detect_math_element(grandChildren[1]);
                    childLatex += "}";
                    childLatex += "^{";
                    Console.WriteLine("----- child " + grandChildren[2].Name);
                    childLatex += detect_math_element(grandChildren[2]);
                    childLatex += "}";
                    childLatex += detect_math_element(grandChildren[0]);
                }
                else if (child.Name == "CompositeBottom")
                {
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    XmlNode txt = grandChildren[0].SelectSingleNode("TextEquation/Text");
                    // If the base's first text is exactly "lim", the whole base is replaced by
                    // \lim and row 1 becomes its subscript; any other base is rendered normally
                    // before the subscript.
                    if (txt != null && txt.InnerText == "lim")
                    {
                        childLatex += "\\lim";
                    }
                    else
                    {
                        childLatex += detect_math_element(grandChildren[0]);
                    }
                    childLatex += "_{";
                    Console.WriteLine("----- child " + grandChildren[1].Name);
                    childLatex += detect_math_element(grandChildren[1]);
                    childLatex += "}";
                }
                else if (child.Name == "Sub")
                {
                    
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    // Every row becomes its own subscript group, in document order.
                    foreach (XmlNode grandChild in grandChildren)
                    {
                        Console.WriteLine("----- child " + grandChild.Name);
                        childLatex += "_{";
                        childLatex += detect_math_element(grandChild);
                        childLatex += "}";
                    }
                   
                }
                else if (child.Name == "Super")
                {
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    foreach (XmlNode grandChild in grandChildren)
                    {
                        Console.WriteLine("----- child " + grandChild.Name);
                        childLatex += "^{";
                        childLatex += detect_math_element(grandChild);
                        childLatex += "}";
                    }
                          
                }
                else if (child.Name == "LeftRightBracket" || child.Name == "LeftBracket" || child.Name == "RightBracket")
                {
                    // A side with no bracket keeps the Null type, which AddBracket turns into
                    // "\left." or "\right.", so \left and \right always come in pairs as LaTeX
                    // requires.
                    String leftBracketType = "LeftNull";
                    String rightBracketType = "RightNull";

                    if (child.Name == "LeftRightBracket")
                    {
                        leftBracketType = child.SelectNodes("./parameters/BracketSignType")[0].InnerText;
                        rightBracketType = child.SelectNodes("./parameters/BracketSignType")[1].InnerText;
                    }
                    else if (child.Name == "LeftBracket")
                    {
                        leftBracketType = child.SelectNodes("./parameters/BracketSignType")[0].InnerText;
                    }
                    else if (child.Name == "RightBracket")
                    {
                        rightBracketType = child.SelectNodes("./parameters/BracketSignType")[0].InnerText;
                    }


                    childLatex += AddBracket("\\left", leftBracketType);

                    // A left curly bracket with no right bracket marks a system of equations: its
                    // rows are laid out as lines of a one-column array instead of being joined.
                    var rowsToArray = leftBracketType == "LeftCurly" & rightBracketType =="RightNull";

                    childLatex += goRecursive(child, false, rowsToArray);

                    childLatex += AddBracket("\\right", rightBracketType);
                    
                }

                else if (child.Name == "CompositeSuper")
                {
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    childLatex += "{";
                    Console.WriteLine("----- base child " + grandChildren[0].Name);
                    childLatex += detect_math_element(grandChildren[0]);
                    childLatex += "}";
                    childLatex += "^{";
                    Console.WriteLine("----- apex child " + grandChildren[1].Name);
                    childLatex += detect_math_element(grandChildren[1]);
                    childLatex += "}";
                }
                else if (child.Name == "CompositeSub")
                {
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    childLatex += "{";
                    Console.WriteLine("----- base child " + grandChildren[0].Name);
                    childLatex += detect_math_element(grandChildren[0]);
                    childLatex += "}";
                    childLatex += "_{";
                    Console.WriteLine("----- index child " + grandChildren[1].Name);
                    childLatex += detect_math_element(grandChildren[1]);
                    childLatex += "}";
                } 
                else if (child.Name == "Decorated")
                {
                    XmlNode parameters = child.SelectSingleNode("parameters");
                    string type = parameters.SelectSingleNode("DecorationType").InnerText;
                    string position = parameters.SelectSingleNode("Position").InnerText;
                    XmlNodeList grandChildren = child.SelectNodes("." + stackFromOperator);
                    childLatex += "{";
                    // Only top decorations of these four types add a command; any other type or
                    // position leaves an empty "{}".
                    if (type == "Bar" && position == "Top")
                    {
                        Console.WriteLine("----- overline");
                        childLatex += @"\overline";
                        childLatex += "{" + detect_math_element(grandChildren[0]) + "}";
                    }
                    else if (type == "RightArrow" && position == "Top")
                    {
                        Console.WriteLine("----- vec");
                        childLatex += @"\vec";
                        childLatex += "{" + detect_math_element(grandChildren[0]) + "}";
                    }
                    else if (type == "Parenthesis" && position == "Top")
                    {
                        Console.WriteLine("----- overarc");
                        childLatex += @"\overarc";
                        childLatex += "{" + detect_math_element(grandChildren[0]) + "}";
                    }
                    else if (type == "Hat" && position == "Top")
                    {
                        Console.WriteLine("----- widehat");
                        childLatex += @"\widehat";
                        childLatex += "{" + detect_math_element(grandChildren[0]) + "}";

                    }
                    childLatex += "}";

                }
            }
            return childLatex;
        }

        /// <summary>
        /// detect special operators defined from a symbol in the palette and transform it into Latex command
        /// </summary>
        private string GetOperatorLatex(string xmlOperatorType)
        {
            string lt = "";

            if (xmlOperatorType == "Sum")
            {
                lt += @"\sum";
            }
            else if (xmlOperatorType == "Integral")
            {
                lt += @"\int";
            }
            return lt;
        }

        /// <summary>
        /// add brackets from EquationRow
        /// Add left or right bracket type, by converting from xml to Latex
        /// </summary>
        private string AddBracket(string position, string bracketType)
        {
            string lt = position;
            switch (bracketType)
            {
                case "LeftRound":
                    lt += '(';
                    break;
                case "RightRound":
                    lt += ')';
                    break;
                case "LeftSquare":
                    lt += '[';
                    break;
                case "RightSquare":
                    lt += ']';
                    break;
                case "LeftCurly":
                    lt += @"\{";
                    
                    break;
                case "RightCurly":
                    lt += @"\}";
                    break;
                case "LeftBar":
                    lt += '|';
                    break;
                case "RightBar":
                    lt += '|';
                    break;
                case "LeftNull":
                    lt += '.';
                    break;
                case "RightNull":
                    lt += '.';
                    break;
                default:
                    lt += '.';//no bracket
                    break;
            }
            return lt;
        }

        /// <summary>
        /// generic recursion function for childs of a node
        /// </summary>
        private string goRecursive(XmlNode child, bool isRowContainer,bool RowsToArray=false)
        {
            result.lastMethodName = "goRecursive";

            string lt = "";
            if (RowsToArray) lt += @"\begin{array}{l}";
            
            String curStack = isRowContainer ? stackFromRowContainer : stackFromOperator;
            XmlNodeList grandChildren = child.SelectNodes("." + curStack);
            for (int i = 0; i < grandChildren.Count; i++)
            { 
                XmlNode grandChild = grandChildren[i];
                Console.WriteLine("----- child " + grandChild.Name);
                lt += detect_math_element(grandChild);

                // Three rows produce two " \\ " separators, so the array has no empty last line.
                if (RowsToArray && i < grandChildren.Count - 1)
                {
                    // Do not add line end for the last line
                    lt += @" \\ ";
                }
            }
            if (RowsToArray) lt += "\\end{array}";
            return lt;
        }
    }
}
