/*
 * Static helpers for converting between LaTeX and the equation model. MakeLatexString wraps a body
 * in a fixed document, and the Symbolize functions map Unicode math characters to LaTeX commands
 * and back. PrepareText rewrites raw LaTeX as backslash tokens ending in §
 * (SymbolyzeSpecialElements), restores \sqrt[...] indices (RecoverKeywords) and, if IsBalanced
 * fails, turns bracket tokens back into plain characters (BracketsToText). FindBracketType and
 * FindBracketNodeType translate bracket codes into XML names, FormatXml indents XML text, and
 * FixLatex tidies spacing and script braces with regular expressions. Many steps are sequences of
 * string replacements whose order decides the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;

namespace it.fendania.MateMitica.Converter
{
    public static class LatexUtilities
    {
        /// <summary>
        /// Replaced once by MakeLatexString, so the body goes between \begin{document} and
        /// \end{document}.
        /// </summary>
        public const string LATEX_PLACEHOLDER = "%%%LATEX_GOES_HERE%%%";

        #region BRACKETS DETECTION

        /// <summary>
        /// Bracket codes as SymbolyzeSpecialElements and FindBracketType use them: the first letter
        /// is the \left or \right side, the second the shape (C curly, S square, R round, B bar, N
        /// null), then B, then O or C for an opening or closing shape.
        /// </summary>
        public static List<string> openBracketsList = new List<string>(){
            "LCBO","LSBO","LRBO","LBBO","LNBO", "LCBC","LSBC","LRBC","LBBC","LNBC"
        };
        public static List<string> closedBracketsList = new List<string>(){                                             
            "RCBO","RSBO","RRBO","RBBO","RNBO", "RCBC","RSBC","RRBC","RBBC","RNBC"
        };
        public static List<string> bracketsList = new List<string>(){
            "LCBO","LSBO","LRBO","LBBO","LNBO",
            "RCBO","RSBO","RRBO","RBBO","RNBO",
            "LCBC","LSBC","LRBC","LBBC","LNBC",
            "RCBC","RSBC","RRBC","RBBC","RNBC"
        };
        #endregion

        /// <summary>
        /// Chosen because LaTeX keywords start with a backslash and groups are delimited by braces
        /// and line breaks.
        /// </summary>
        public static string[] separatingChars = {@"\","{","}","\n","\r","\r\n"};//In latex, important keywords always start with \
        /// <summary>
        /// amsmath provides \DeclareMathOperator, which defines \arccot and \sen so the "\sen " and
        /// "\arccot " operators emitted by the generator compile; xfrac supplies \sfrac and gensymb
        /// \degree.
        /// </summary>
        public const string latexSkeleton = "\\documentclass[12pt]{article}\n" +
            "\\usepackage[utf8]{inputenc}\n" +
            "\\usepackage{amsmath}\n" +
            "\\usepackage{gensymb}\n" +
            "\\usepackage{xfrac}\n" +
            "\\DeclareMathOperator{\\arccot}{arccot}\n" +
            "\\DeclareMathOperator{\\sen}{sen}\n" +
            "\\title{title}\n" +
            "\\author{author}\n" +
            "\\date{\\today}\n" +
            "\\begin{document}\n" + LATEX_PLACEHOLDER + "\\end{document}";

        public static string[] allowedIndexChars = { "[", "]" };
        public static string openIndexChar = "[";
        public static string closedIndexChar = "]";

        /// <summary>
        /// Ends every token that SymbolyzeSpecialElements creates, so IsBalanced can match a
        /// bracket token as exactly six characters: backslash, four letters, stopper.
        /// </summary>
        public static string entityStopper = "§";  //entities are words like \LeftRoundBracket or \sin
        public static string[] allowedEntitySymbolChars = { "|" };
        /// <summary>
        /// String constants naming element kinds.
        /// </summary>
        public static class Element //could be replaced by enum
        {
            public static string entity = "entity";//word like \LeftRoundBracket or \sin
            public static string bracket = "bracket";//simple character for group ()[]{} or letter
            public static string brace = "brace";//single character {}[]
            public static string text = "text";//simple character for group ()[]{} or letter
        }

        /// <summary>
        /// Looked up by exact, case-sensitive match in isOperator; "sen" is declared as an operator
        /// in latexSkeleton.
        /// </summary>
        public static string[] operatorNames = new string[] { 
            "arccos", "arcsin", "arctan", "arccot", "arg", "cos", "cosh", "cot", "coth", "cov", 
            "csc", "curl", "deg", "det", "dim", "div", "erf", "exp", "gcd", "glb", "grad", "hom", 
            "lm", "inf", "int", "ker", "lg", "lim", "ln", "log", "lub", "max", "min", "mod", "Pr", 
            "Re", "rot", "sec", "sgn", "sin", "sinh", "sup", "tan", "tanh", "var","sen"//SPECIAL
        };

        public static string[] textBrackets = new string[] { "(", "[", "{","}", "]", ")" };

        //converts a document with "math elements" into latex code
        public static string MakeLatexString(string pureLatex)
        {
            // Only the body is trimmed; the skeleton text is used unchanged.
            return latexSkeleton.Replace(LATEX_PLACEHOLDER, pureLatex.Trim());
        }

        /// <summary>
        /// The steps must run in this order: tokens first, then \sqrt indices restored from the
        /// square bracket tokens, then the balance check. For example "\left( x" becomes "\LRBO§
        /// x", is unbalanced, and returns as "( x".
        /// </summary>
        public static string PrepareText(string text)
        {
            //special case of direct writing
            text = text.Replace("\n", "");
            
            //first of all make keywords and special chars become entities
            text = SymbolyzeSpecialElements(text);

            //bring back the \sqrt[] operators
            text = RecoverKeywords(text);
            
            if (!IsBalanced(text)) //from the left
            {
                //it is inevitable: modify all BRACKETS
                text = BracketsToText(text);
            }

            return text;
        }

        /// <summary>
        /// Multi-character forms such as \left( and \left\{ are replaced before the bare bracket
        /// characters; otherwise the "(" in "\left(" would become a token and leave "\left" behind.
        /// Square brackets are also replaced inside "\sqrt[", which RecoverKeywords later undoes.
        /// </summary>
        private static string SymbolyzeSpecialElements(string text)
        {
            text = text.Trim();

            //remove redundand command from LATEX editor
            text = text.Replace(@"\mathrm", "");
            // These removals leave only the command's argument text behind.
            text = text.Replace(@"\operatorname", "");
            text = text.Replace(@"\quad", "");
            
            //be careful: if you transform '\{' in '{' the bracket counting becomes wrong
            text = text.Replace(@"\begin{array}{l}", @"\BEGINSYSTEM" + entityStopper);
            // Two spellings of the same array header are handled as one system start.
            text = text.Replace(@"\begin{array} { l }", @"\BEGINSYSTEM" + entityStopper);
            // Runs after the array headers are replaced, and the row break token keeps "\\" from
            // being read as two separate backslashes later.
            text = text.Replace(@"\\", @"\SYSTEMEQUATION" + entityStopper);//carriage return
            text = text.Replace(@"\end{array}", @"\ENDSYSTEM" + entityStopper);
            
            //LEFT-RIGHT, LEFT-ONLY, RIGHT-ONLY BRACKETS
            text = text.Replace(@"\left\{", @"\LCBO" + entityStopper);
            // The code keeps both the side and the shape: "\right\{" gives RCBO (right side,
            // opening shape) and "\left\}" gives LCBC.
            text = text.Replace(@"\right\{", @"\RCBO" + entityStopper);
            text = text.Replace(@"\left\}", @"\LCBC" + entityStopper);
            text = text.Replace(@"\right\}", @"\RCBC" + entityStopper);
            
            text = text.Replace(@"\left[", @"\LSBO" + entityStopper);
            text = text.Replace(@"\right[", @"\RSBO" + entityStopper);
            text = text.Replace(@"\left]", @"\LSBC" + entityStopper);
            text = text.Replace(@"\right]", @"\RSBC" + entityStopper);

            text = text.Replace(@"\left(", @"\LRBO" + entityStopper);
            text = text.Replace(@"\right(", @"\RRBO" + entityStopper);
            text = text.Replace(@"\left)", @"\LRBC" + entityStopper);
            text = text.Replace(@"\right)", @"\RRBC" + entityStopper);
            
            text = text.Replace(@"\left|", @"\LBBO" + entityStopper);
            // Bar and null brackets only map \left to an opening code and \right to a closing
            // code.
            text = text.Replace(@"\right|", @"\RBBC" + entityStopper);

            text = text.Replace(@"\left.", @"\LNBO" + entityStopper);
            text = text.Replace(@"\right.", @"\RNBC" + entityStopper);
            

            //SPECIAL SYMBOLS
            text = text.Replace(@"\mathbb{N}", @"\SETOFNATURALS" + entityStopper);
            text = text.Replace(@"\mathbb{Z}", @"\SETOFINTEGERS" + entityStopper);
            text = text.Replace(@"\mathbb{Q}", @"\SETOFRATIONALS" + entityStopper);
            text = text.Replace(@"\mathbb{R}", @"\SETOFREALS" + entityStopper);
            text = text.Replace(@"\mathbb{C}", @"\SETOFCOMPLEXES" + entityStopper);
            text = text.Replace(@"\mathrel{R}", @"\MATHRELATION" + entityStopper); //for relazioni d'ordine - lettera R alla Knuth
            

            //THIS MUST FOLLOW THE LEFT-RIGHT BRACKET SUBSTITUTIONS
            //replace all remaining bracket characters with bracket entities
            text = text.Replace(@"\{", @"\LCBO" + entityStopper);
            text = text.Replace(@"\}", @"\RCBC" + entityStopper);//SIMPLE!!! only one!
            text = text.Replace("[", @"\LSBO" + entityStopper);
            text = text.Replace("]", @"\RSBC" + entityStopper);//SIMPLE!!! only one!
            text = text.Replace("(", @"\LRBO" + entityStopper);
            text = text.Replace(")", @"\RRBC" + entityStopper);//SIMPLE!!! only one!

            return text;
        }

        /// <summary>
        /// The spaced form is tried first, so "\sqrt \LSBO§3\RSBC§" and "\sqrt\LSBO§3\RSBC§" both
        /// end up as "\sqrt[3]".
        /// </summary>
        public static string RecoverKeywords(string str)
        {
            //convert \sqrt followed by square bracket entities back into \sqrt[...]
            string str1 = RecoverKeyword(str, @"\sqrt "+@"\LSBO" + entityStopper, @"\RSBC" + entityStopper, @"\sqrt[", "]");
            return RecoverKeyword(str1, @"\sqrt" + @"\LSBO" + entityStopper, @"\RSBC" + entityStopper, @"\sqrt[", "]");
        }

        /// <summary>
        /// replace every opening key with replOpen and the following closing key with replClose
        /// </summary>
        private static string RecoverKeyword(string str, string keyOpen, string keyClose, string replOpen, string replClose) {
            string target = str;
            bool go = true;
            while (go)
            {
                int p = target.IndexOf(keyOpen);
                if (p == 0)
                {
                    target = replOpen + target.Substring(p + keyOpen.Length);
                }
                else if (p > 0)
                {
                    // TrimStart with an empty char array trims whitespace, so "\sqrt \LSBO§ 3"
                    // becomes "\sqrt[3". When the key starts the string, the branch above keeps
                    // that whitespace.
                    target = target.Substring(0, p) + replOpen + target.Substring(p + keyOpen.Length).TrimStart(new char[] { });
                }
                else
                {
                    go = false;
                }
                if (go) //a key has been found
                {
                    // Points at the last character of replOpen, the "[", so the closing search
                    // starts after the index opens.
                    int pp = p + replOpen.Length - 1;//start looking for brackets from here
                    int q = target.IndexOf(keyClose, pp);
                    if (q >= 0)
                    {
                        //it exists!
                        target = target.Substring(0, p) + target.Substring(p, q - p).TrimEnd(new char[] { }) + replClose + target.Substring(q + keyClose.Length);
                    }
                }
            }
            
            return target;
        }

        #region BALANCING FUNCTIONS -----------------------------------------------------

        /// <summary>
        /// test if brackets would be correctly balanced from left
        /// </summary>
        public static Boolean IsBalanced(String str)
        {
            Boolean isBalanced = true;

            Stack<String> stack = new Stack<String>();//left to right
            // Slides a six-character window, the exact length of a bracket token; a string shorter
            // than six characters counts as balanced.
            for (int i = 0; isBalanced && i <= str.Length - 6; i++)
            {
                string cr = str.Substring(i, 6);                
                if (cr == @"\LCBO" + entityStopper || cr == @"\LSBO" + entityStopper || cr == @"\LRBO" + entityStopper ||
                    cr == @"\LBBO" + entityStopper || cr == @"\LNBO" + entityStopper || cr == @"\LCBC" + entityStopper || 
                    cr == @"\LSBC" + entityStopper || cr == @"\LRBC" + entityStopper || cr == @"\LBBC" + entityStopper || cr == @"\LNBC" + entityStopper)
                {
                    // Only the nesting depth is tracked: any left-side token opens and any
                    // right-side token closes, whatever the shapes, so "\LRBO§x\RSBC§" counts as
                    // balanced.
                    stack.Push(cr);
                }
                else if (cr == @"\RCBO" + entityStopper || cr == @"\RSBO" + entityStopper || cr == @"\RRBO" + entityStopper ||
                    cr == @"\RBBO" + entityStopper || cr == @"\RNBO" + entityStopper || cr == @"\RCBC" + entityStopper || 
                    cr == @"\RSBC" + entityStopper || cr == @"\RRBC" + entityStopper || cr == @"\RBBC" + entityStopper || cr == @"\RNBC" + entityStopper)
                {
                    if (stack.Count > 0)
                    {
                        stack.Pop();
                    }
                    else
                    {
                        // A right token with nothing open stops the scan, because the loop
                        // condition checks isBalanced.
                        isBalanced = false;
                    }
                }
            }

            // Left tokens still open at the end also mean unbalanced.
            if (stack.Count > 0)
            {
                isBalanced = false;
            }

            return isBalanced;
        }
        #endregion

        #region DETECT TYPE

        /// <summary>
        /// convert all bracket entities to plain non balanced characters
        /// </summary>
        public static string BracketsToText(string s)
        {
            s = s.Replace(@"\LCBO" + entityStopper, @"\{");
            s = s.Replace(@"\RCBO" + entityStopper, @"\{");
            s = s.Replace(@"\LCBC" + entityStopper, @"\}");
            s = s.Replace(@"\RCBC" + entityStopper, @"\}");

            s = s.Replace(@"\LSBO" + entityStopper, "[");
            s = s.Replace(@"\RSBO" + entityStopper, "[");
            s = s.Replace(@"\LSBC" + entityStopper, "]");
            s = s.Replace(@"\RSBC" + entityStopper, "]");

            s = s.Replace(@"\LRBO" + entityStopper, "(");
            s = s.Replace(@"\RRBO" + entityStopper, "(");
            s = s.Replace(@"\LRBC" + entityStopper, ")");
            s = s.Replace(@"\RRBC" + entityStopper, ")");

            s = s.Replace(@"\LBBO" + entityStopper, "|");
            s = s.Replace(@"\RBBO" + entityStopper, "|");
            s = s.Replace(@"\LBBC" + entityStopper, "|");
            s = s.Replace(@"\RBBC" + entityStopper, "|");

            s = s.Replace(@"\LNBO" + entityStopper, "");
            s = s.Replace(@"\RNBO" + entityStopper, "");
            s = s.Replace(@"\LNBC" + entityStopper, "");
            s = s.Replace(@"\RNBC" + entityStopper, "");

            return s;
        }

        /// <summary>
        /// The side letter is ignored and only shape and open/closed decide the result, which uses
        /// the same type names AddBracket reads. Unknown codes return "".
        /// </summary>
        public static string FindBracketType(string bracketCode)
        {
            string tp = "";
            if (bracketCode == "LRBO" || bracketCode == "RRBO")
            {
                tp = "LeftRound";
            }
            else if (bracketCode == "LRBC" || bracketCode == "RRBC")
            {
                tp = "RightRound";
            }
            else if (bracketCode == "LSBO" || bracketCode == "RSBO")
            {
                tp = "LeftSquare";
            }
            else if (bracketCode == "LSBC" || bracketCode == "RSBC")
            {
                tp = "RightSquare";
            }
            else if (bracketCode == "LCBO" || bracketCode == "RCBO")
            {
                tp = "LeftCurly";
            }
            else if (bracketCode == "LCBC" || bracketCode == "RCBC")
            {
                tp = "RightCurly";
            }
            else if (bracketCode == "LBBO" || bracketCode == "RBBO")
            {
                tp = "LeftBar";
            }
            else if (bracketCode == "LBBC" || bracketCode == "RBBC")
            {
                tp = "RightBar";
            }
            return tp;
        }
        #endregion

        #region GENERATE XML

        /// <summary>
        /// An empty open type wins first, so when both are empty the result is RightBracket.
        /// </summary>
        public static string FindBracketNodeType(string tOpen, string tClosed)
        {
            string brType = "LeftRightBracket";
            if (tOpen == "")
            {
                brType = "RightBracket";
            }
            else if (tClosed == "")
            {
                brType = "LeftBracket";
            }
            return brType;
        }
        #endregion

        /// <summary>
        /// extract the text enclosed between the first open and closed index chars
        /// </summary>
        public static string GetIndex(string str)
        {
            string index = "";
            int open = str.IndexOf(openIndexChar);
            if (open >= 0)
            {
                int closed = str.IndexOf(closedIndexChar, open);
                if (closed >= 0)
                {
                    index = str.Substring(open + 1, closed - open - 1);
                }
            }
            return index;
        }

        #region SPECIAL CHARACTERS TRANSFORMATION

        /// <summary>
        /// Each mapped character becomes a spaced command, for example "a×b" gives "a \times b"
        /// after the final Trim. The Unicode minus becomes an ASCII "-" with no spaces.
        /// </summary>
        public static string SymbolyzeSpecialCharacters(string text)
        {
            //convert only some times to symbols, many times it is not desirable to see the symbol in LaTeX
            text = Symbolize(text, "×", "times",true);
            text = Symbolize(text, "−", "-", false);//plain minus, as it is the same in Latex
            text = Symbolize(text, "±", "pm",true);
            text = Symbolize(text, "≠", "neq",true);
            text = Symbolize(text, "≤", "leq",true);
            text = Symbolize(text, "≥", "geq",true);
            text = Symbolize(text, "·", "cdot",true);
            text = Symbolize(text, "π", "pi",true);
            text = Symbolize(text, "°", "degree",true);
            text = Symbolize(text, "∧", "wedge",true);
            text = Symbolize(text, "∪", "cup",true);
            text = Symbolize(text, "∩", "cap",true);
            text = Symbolize(text, "∈", "in",true);
            text = Symbolize(text, "∉", "notin",true);
            text = Symbolize(text, "⊂", "subset",true);
            text = Symbolize(text, "⊆", "subseteq",true);
            text = Symbolize(text, "⊃", "supset",true);
            text = Symbolize(text, "⊇", "supseteq",true);
            text = Symbolize(text, "∅", "emptyset",true);
            text = Symbolize(text, "¬", "lnot",true);
            text = Symbolize(text, "∨", "vee",true);
            text = Symbolize(text, "⩒", "veebar",true);
            text = Symbolize(text, "⇒", "Rightarrow",true);
            text = Symbolize(text, "→", "rightarrow",true);
            text = Symbolize(text, "⇐", "Leftarrow",true);
            text = Symbolize(text, "⇔", "Leftrightarrow",true);
            text = Symbolize(text, "∀", "forall",true);
            text = Symbolize(text, "∃", "exists",true);
            text = Symbolize(text, "∄", "nexists",true);
            text = Symbolize(text, "ℕ", "mathbb{N}",true);
            text = Symbolize(text, "ℤ", "mathbb{Z}",true);
            text = Symbolize(text, "ℚ", "mathbb{Q}",true);
            text = Symbolize(text, "ℝ", "mathbb{R}",true);
            text = Symbolize(text, "ℂ", "mathbb{C}",true);
            text = Symbolize(text, "ℛ", "mathrel{R}",true);
            text = Symbolize(text, "∞", "infty",true);
            text = Symbolize(text, "→", "to",true);
            text = Symbolize(text, "ε", "varepsilon",true);
            text = Symbolize(text, "∡", "measuredangle",true);
            text = Symbolize(text, "α", "alpha",true);
            text = Symbolize(text, "β", "beta",true);
            text = Symbolize(text, "γ", "gamma",true);
            text = Symbolize(text, "δ", "delta",true);
            text = Symbolize(text, "Δ", "Delta",true);
            text = Symbolize(text, "σ", "sigma",true);
            text = Symbolize(text, "Σ", "Sigma",true);
            text = Symbolize(text, "≅", "cong",true);
            text = Symbolize(text, "≡", "equiv",true);
            text = Symbolize(text, "~", "sim",true);
            text = Symbolize(text, "∥", "|",true);
            text = Symbolize(text, "⊥", "perp",true);
            text = Symbolize(text, "Ω", "Omega",true);
            text = Symbolize(text, "ω", "omega",true);
            text = Symbolize(text, "∝", "propto",true);
            text = Symbolize(text, "∂", "partial",true);
            text = Symbolize(text, "θ", "theta",true);
            text = Symbolize(text, "≋", "approx",true);


            return text.Trim();
        }

        private static string Symbolize(string str, string old, string repl, bool useSpaces=true){
            // With useSpaces the command gets a leading backslash and a space on each side, so it
            // cannot merge with neighbouring letters.
            if (useSpaces) repl = " \\" + repl + " ";            
            str= str.Replace(old, repl);
            return str;
        }

        //used to convert assembled string into "human readable"
        //here the difference: if (fromSpacedFormat) then strip off "\" and blank space
        public static string DeSymbolizeSpecialCharacters(string text, Boolean fromSpacedFormat)
        {
            
            string bsl = "";//backslash:
            string spc = "";//space:
            if (fromSpacedFormat)
            {
                bsl = @" \";
                spc = " ";
            }
                      
            //convert only some times to symbols, many times it is not desirable to see the symbol in LaTeX
            text = DeSymbolize(text, bsl + "mathrm" + spc, "");//remove completely
            text = DeSymbolize(text, bsl + "SETOFNATURALS" + spc, "ℕ");
            text = DeSymbolize(text, bsl + "SETOFINTEGERS" + spc, "ℤ");
            text = DeSymbolize(text, bsl + "SETOFRATIONALS" + spc, "ℚ");
            text = DeSymbolize(text, bsl + "SETOFREALS" + spc, "ℝ");
            text = DeSymbolize(text, bsl + "SETOFCOMPLEXES" + spc, "ℂ");
            text = DeSymbolize(text, bsl + "MATHRELATION" + spc, "ℛ");

            text = DeSymbolize(text, bsl + "Leftrightarrow" + spc, "⇔");
            text = DeSymbolize(text, bsl + "measuredangle" + spc, "∡");
            text = DeSymbolize(text, bsl + "Rightarrow" + spc, "⇒");
            text = DeSymbolize(text, bsl + "rightarrow" + spc, "→");
            text = DeSymbolize(text, bsl + "Leftarrow" + spc, "⇐");
            text = DeSymbolize(text, bsl + "varepsilon" + spc, "ε");
            text = DeSymbolize(text, bsl + "varnothing" + spc, "∅");
            text = DeSymbolize(text, bsl + "emptyset" + spc, "∅");
            text = DeSymbolize(text, bsl + "subseteq" + spc, "⊆");
            text = DeSymbolize(text, bsl + "supseteq" + spc, "⊇");
            text = DeSymbolize(text, bsl + "epsilon" + spc, "ε");
            text = DeSymbolize(text, bsl + "nexists" + spc, "∄");
            text = DeSymbolize(text, bsl + "partial" + spc, "∂");
            text = DeSymbolize(text, bsl + "approx" + spc, "≋");
            text = DeSymbolize(text, bsl + "exists" + spc, "∃");
            text = DeSymbolize(text, bsl + "subset" + spc, "⊂");
            text = DeSymbolize(text, bsl + "supset" + spc, "⊃");
            text = DeSymbolize(text, bsl + "degree" + spc, "°");
            text = DeSymbolize(text, bsl + "forall" + spc, "∀");
            text = DeSymbolize(text, bsl + "propto" + spc, "∝");
            text = DeSymbolize(text, bsl + "veebar" + spc, "⩒");
            text = DeSymbolize(text, bsl + "alpha" + spc, "α");
            text = DeSymbolize(text, bsl + "Delta" + spc, "Δ");
            text = DeSymbolize(text, bsl + "delta" + spc, "δ");
            text = DeSymbolize(text, bsl + "sigma" + spc, "σ");
            text = DeSymbolize(text, bsl + "Sigma" + spc, "Σ");
            text = DeSymbolize(text, bsl + "equiv" + spc, "≡");
            text = DeSymbolize(text, bsl + "gamma" + spc, "γ");
            text = DeSymbolize(text, bsl + "infty" + spc, "∞");
            text = DeSymbolize(text, bsl + "times" + spc, "×");
            text = DeSymbolize(text, bsl + "notin" + spc, "∉");
            text = DeSymbolize(text, bsl + "Omega" + spc, "Ω");
            text = DeSymbolize(text, bsl + "omega" + spc, "ω");
            text = DeSymbolize(text, bsl + "theta" + spc, "θ");
            text = DeSymbolize(text, bsl + "wedge" + spc, "∧");
            text = DeSymbolize(text, bsl + "beta" + spc, "β");
            text = DeSymbolize(text, bsl + "cdot" + spc, "·");
            text = DeSymbolize(text, bsl + "circ" + spc, "°");
            text = DeSymbolize(text, bsl + "cong" + spc, "≅");
            text = DeSymbolize(text, bsl + "lnot" + spc, "¬");
            text = DeSymbolize(text, bsl + "neg" + spc, "¬");
            text = DeSymbolize(text, bsl + "perp" + spc, "⊥");
            text = DeSymbolize(text, bsl + "cap" + spc, "∩");
            text = DeSymbolize(text, bsl + "cup" + spc, "∪");
            text = DeSymbolize(text, bsl + "geq" + spc, "≥");
            text = DeSymbolize(text, bsl + "leq" + spc, "≤");
            text = DeSymbolize(text, bsl + "neq" + spc, "≠");
            text = DeSymbolize(text, bsl + "sim" + spc, "~");
            text = DeSymbolize(text, bsl + "vee" + spc, "∨");
            text = DeSymbolize(text, bsl + "in" + spc, "∈");
            text = DeSymbolize(text, bsl + "pi" + spc, "π");
            text = DeSymbolize(text, bsl + "pm" + spc, "±");
            text = DeSymbolize(text, bsl + "to" + spc, "→");
            text = DeSymbolize(text, bsl + "-" + spc, "−");
            text = DeSymbolize(text, bsl + "|" + spc, "∥");
            return text.Trim();
        }

        private static string DeSymbolize(string str, string old, string repl)
        {
            string res="";
            //the older now must have a space on the left side: " \\emptyset " -> " ∅ "
            //OR if it was redundand we shall remove it: " \SETOFNATURALS " -> ""
            //NOT replace only "\\emptyset "
            if (old.Substring(0, 1) == " ")
            {
                // Replacing the form with two trailing spaces first absorbs an extra blank. For
                // example, "x \alpha y" matches " \alpha " and becomes "xαy".
                res = str.Replace(old + " ", repl.Trim());//subst with added blank space
                res = res.Replace(old, repl.Trim());//remove completely these keywords
            }
            else
            {
                // Whole-string comparison: only a text exactly equal to the name is replaced.
                res =  str == old ? repl : str;
            }
            return res;
        }

        #endregion
        #region OPERATOR SYMBOLS

        public static Boolean isOperator(string text)
        {
            // Uses LINQ Contains over the array, an exact and case-sensitive match.
            return operatorNames.Contains(text);
        }
        #endregion


        /// <summary>
        /// An empty input returns "" without parsing; other text must be well-formed XML, or
        /// LoadXml throws.
        /// </summary>
        public static string FormatXml(string xml)
        {
            String res = "";
            if (xml != "")
            {
                // load and reload the document in the xml object
                MemoryStream MemStream = new MemoryStream();
                XmlTextWriter xtw = new XmlTextWriter(MemStream, Encoding.Unicode);
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(xml);

                xtw.Formatting = Formatting.Indented;

                // WriteContentTo writes the document's children, so an XML declaration in the
                // input is kept.
                xd.WriteContentTo(xtw);//push formatting data into memory stream

                xtw.Flush();
                MemStream.Flush();

                // have to rewind the memo stream in order to read
                // its contents.
                MemStream.Position = 0;

                // read MemoryStream contents into a StreamReader.
                StreamReader SR = new StreamReader(MemStream);

                // extract the text from the StreamReader.
                res = SR.ReadToEnd();

                MemStream.Close();
                xtw.Close();
            }
            return res;
        }

        /// <summary>
        /// Normalises spacing, then makes script arguments explicit with braces.
        /// </summary>
        public static string FixLatex(string latex)
        {
            // The two alternatives remove a space unless it follows a command and is followed by a
            // letter, so "\sin x + 1" becomes "\sin x+1".
            latex = Regex.Replace(latex, @"(?<!\\[a-zA-Z]+ *) | (?![a-zA-Z])", ""); // one space stays between a command and a letter

            //operators always get a subscript marker
            latex = Regex.Replace(latex, @"(\\lim)([^_])", @"$1_$2");
            // Adds a subscript marker after \lim, \sum and \int when none is present, so
            // "\sum{i=1}" becomes "\sum_{i=1}".
            latex = Regex.Replace(latex, @"(\\sum)([^_])", @"$1_$2");
            latex = Regex.Replace(latex, @"(\\int)([^_])", @"$1_$2");

            
            //force implied parenthesis
            latex = Regex.Replace(latex, @"\^(\\[a-zA-Z]+|[^\{])", @"^{$1}");
            // A script marker followed by one character or one command gets braces, for example
            // "x^2" becomes "x^{2}" and "x_\alpha" becomes "x_{\alpha}"; an argument already in
            // braces is left as it is.
            latex = Regex.Replace(latex, @"_(\\[a-zA-Z]+|[^\{])", @"_{$1}");
            return latex;
        }


    }
    
}
