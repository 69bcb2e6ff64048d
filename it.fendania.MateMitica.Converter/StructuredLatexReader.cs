/*
 * Turns the expression tree built by StructuredLatex into spoken text, walking its elements
 * recursively and looking up phrases in a MathReadingText table for the chosen language. add wraps
 * each phrase as " phrase; ", and Read turns the final "; " into a period. Three flags carry
 * context between sibling nodes. lastWasElevation makes the text right after a "^" entity read as
 * an exponent. inLog makes a following subscript read as a logarithm base. inLimit suppresses the
 * start and end phrases of entities while a lim is read. An instance keeps these flags between
 * Read calls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace it.fendania.MateMitica.Converter
{
    #region ===== STRUCTURED LATEX READER =====
    public class StructuredLatexReader
    {
        private MathReadingText mrt;
        private bool inLimit;
        private bool inLog;
        private bool lastWasElevation;
        public StructuredLatexReader(string langCode)
        {
            mrt = new MathReadingText(langCode);
        }
        /// <summary>
        /// Returns an empty string for a null document or one without an expression element.
        /// </summary>
        public string Read(XmlDocument lmlDoc)
        {
            string result = "";

            if(lmlDoc != null) {
                XmlNode expression = lmlDoc.SelectSingleNode("./structuredlatex/expression");

                if(expression != null)
                {
                    // "." selects only the expression itself, so there is exactly one row. The
                    // ENDROW phrase, which is written only between rows, is therefore never
                    // emitted.
                    XmlNodeList rows = expression.SelectNodes("."); // the expression is one row

                    for(int i = 0; i< rows.Count; i++) {
                        XmlNode mathChild = rows[i];

                        result += Environment.NewLine + add(mrt.GetStringFor("%STARTROW%")) + Environment.NewLine;
                        result += _read(mathChild);

                        if (i < rows.Count - 1) {
                            result += Environment.NewLine + add(mrt.GetStringFor("%ENDROW%")) + Environment.NewLine;
                        }
                    }
                }
            }

            // For example, a result ending in " x; " becomes one ending in " x.".
            if(result.EndsWith("; "))
            {
                result = result.Substring(0, result.Length - 2) + ".";
            }
            
            return result;
        }

        private string add(string s)
        {
            // For example, add("x") gives " x; ".
            return " " + s + "; ";
        }

        private string _read(XmlNode node)
        {
            string result = "";

            // Children are read in document order. Braces are transparent, and unknown elements
            // are logged through Trace and then read as if they were transparent.
            foreach (XmlNode n in node.ChildNodes)
            {
                switch (n.Name)
                {
                    case "brace":
                        result += _read(n);
                        break;

                    case "text":
                    case "#text":                        
                        result += ReadText(n);
                        break;

                    case "entity":                        
                        result += ReadEntity(n);
                        break;

                    case "bracket":
                        // A bracket ends any pending logarithm context, so a later subscript is
                        // read as an ordinary one.
                        inLog = false;     
                        result += ReadBrackets(n);
                        break;

                    default:
                        Trace.WriteLine("+++++UNRECOGNIZED ITEM: " + n.Name);
                        result += _read(n);
                        break;
                }
            }
            return result;
        }

        private string ReadText(XmlNode n)
        {
            string result = "";
            
            // Set by a "^" entity. The first text after it is read as an exponent phrase, for
            // example the one stored under %ELEV_2%. An empty lookup falls back to the generic
            // elevation phrase followed by the raw text, and this branch does not wrap its output
            // with add.
            if(lastWasElevation) {
                lastWasElevation = false;

                string elev = mrt.GetStringFor("%ELEV_" + n.InnerText + "%");

                if(elev != "")
                {
                    result += elev;
                }
                else
                {
                    result += mrt.GetStringFor("%ELEV_ELEV%") + " " + n.InnerText;
                }
            }
            else
            {
                // Marks that a logarithm was read, so a following "_" entity is read as its base.
                if (n.InnerText == "log")
                {
                    inLog = true;
                }

                // A phrase stored for the whole token under §token§ is preferred. Otherwise
                // Substitute converts the token.
                string rr = mrt.GetStringFor("§" + n.InnerText + "§");

                if (rr != "")
                {
                    result += add(rr);
                }
                else
                {
                    result += add(mrt.Substitute(n.InnerText));
                }
            }

            return result;
        }

        private string ReadEntity(XmlNode n)
        {
            string result = "";

            // Expects a name attribute, which StructuredLatex sets on every entity it creates.
            string t = n.Attributes["name"].Value;

            if(t == "^")
            {
                // Flags the next text node as the exponent.
                lastWasElevation = true;
            }

            switch (t)
            {
                case "frac":
                case "sfrac":
                    inLog = false;                    
                    // The first child is read as the numerator and the second, if present, as the
                    // denominator. A fraction with no children produces nothing. dfrac and tfrac
                    // fall through to the default branch.
                    if(n.ChildNodes.Count > 0)
                    {
                        result += add(mrt.GetStringFor("%STARTENTITY_FRAC%"));
                        result += _read(n.ChildNodes[0]);
                        result += add(mrt.GetStringFor("%ENTITY_FRAC_MIDDLE%"));
                        if(n.ChildNodes.Count > 1)
                        {
                            result += _read(n.ChildNodes[1]);
                        }
                        result += add(mrt.GetStringFor("%ENDENTITY_FRAC%"));
                    }                    
                    break;

                case "overline":
                    inLog = false;

                    string reading = n.InnerText;

                    // Picks a reading from the overlined text. Digits only, such as "3", read as a
                    // repeating period. Several capitals, such as "AB", or one lowercase letter
                    // read as a segment. One capital, such as "A", reads as a complement, and
                    // anything else as a plain overline. An empty text counts as all digits.
                    if(reading.All(char.IsDigit)) // case #1: number -> period
                    {                    
                        result += add(mrt.GetStringFor("%STARTENTITY_PERIOD%"));
                        result += _read(n);
                        result += add(mrt.GetStringFor("%ENDENTITY_PERIOD%"));                        
                    }
                    else if((reading.All(char.IsUpper) && reading.Length > 1) || (reading.All(char.IsLower) && reading.Length == 1)) // case #2 segment
                    {
                        result += add(mrt.GetStringFor("%STARTENTITY_SEGMENT%"));
                        result += _read(n);
                        result += add(mrt.GetStringFor("%ENDENTITY_SEGMENT%"));
                    }
                    else if(reading.All(char.IsUpper) && reading.Length == 1) // case #3 complementary
                    {                      
                        result += add(mrt.GetStringFor("%STARTENTITY_COMPLEMENTARY%"));
                        result += _read(n);
                        result += add(mrt.GetStringFor("%ENDENTITY_COMPLEMENTARY%"));
                    }
                    else // default
                    {
                        result += add(mrt.GetStringFor("%STARTENTITY_OVERLINE%"));
                        result += _read(n);
                        result += add(mrt.GetStringFor("%ENDENTITY_OVERLINE%"));
                    }                    
                    break;

                case "sum":
                case "int":
                case "lim":
                    inLog = false;
                    if (t == "lim")
                    {
                        inLimit = true;
                    }

                    // The limits, which StructuredLatex nests inside the operator, are looked up
                    // as direct children named "_" and "^".
                    XmlNode subentity = n.SelectSingleNode("./entity[@name='_']");
                    XmlNode superentity = n.SelectSingleNode("./entity[@name='^']");
                    XmlNode son = null;

                    // The operator's start phrase, such as the one under %STARTENTITY_SUM%, may
                    // contain $0 for the lower limit and $1 for the upper limit. Each placeholder
                    // is replaced by its lead-in phrase plus the limit's reading, or removed when
                    // that limit is absent. lim uses its own lead-in for the lower limit.
                    string start = mrt.GetStringFor("%STARTENTITY_" + t.ToUpper() + "%");

                    if (subentity != null)
                    {
                        string subscript = _read(subentity);
                        start = start.Replace("$0",
                            mrt.GetStringFor("%ENTITY__" + (t == "lim" ? "LIM" : "") + "%") + subscript);
                    }
                    else // case like \int{ab}c (\int{ab} isn't \int_{}{ab})
                    {
                        start = start.Replace("$0", "");
                    }

                    if(superentity != null)
                    {
                        string superscript = _read(superentity);
                        start = start.Replace("$1",
                            mrt.GetStringFor("%ENTITY_^%") + superscript);
                    }
                    else
                    {
                        start = start.Replace("$1", "");
                    }

                    int index = 0;

                    // Every child other than the two limits is deep-copied, in order, into a
                    // shallow clone of the operator, so the body can be read without the limits.
                    // The end phrase is added only when such a body exists.
                    foreach(XmlNode child in n.ChildNodes)
                    {
                        if(child != subentity && child != superentity)
                        {
                            son = son ?? n.CloneNode(false); // every child that is not a limit, in order
                            son.AppendChild(child.CloneNode(true));
                        }
                        else
                        {
                            index++;
                        }
                    }
        
                    result += start;

                    if(son != null)
                    {
                        result += _read(son);

                        result += add(mrt.GetStringFor("%ENDENTITY_" + t.ToUpper() + "%"));
                    }

                    // inLimit stays set while the whole lim is read, so entities inside it skip
                    // their start and end phrases.
                    inLimit = false;
                    break;

                default:
                    // Right after log, a subscript is read as the base, with no start or end
                    // phrase, and the log context ends.
                    if(inLog && n.Attributes["name"].Value == "_")
                    {
                        result += mrt.GetStringFor("%ENTITY_LOGBASE%");
                        result += _read(n);
                        inLog = false;
                    }
                    else if (t.StartsWith("sqrt["))
                    {
                        inLog = false;
                        string fix = "";
                        fix += mrt.GetStringFor("%STARTENTITY_NSQRT%") + " ";

                        // rootIndex is the text between the sqrt[ prefix and the key's last
                        // character. It is looked up under %NSQRT_ followed by rootIndex; when no
                        // phrase exists, the generic index phrase and the raw index are used.
                        string rootIndex = t.Substring(5, t.Length - 6);

                        string index2 = mrt.GetStringFor("%NSQRT_" + rootIndex + "%");
                        if (index2 == "")
                        {                            
                            fix += " " + mrt.GetStringFor("%NSQRT_INDEX%") + "; " + rootIndex;
                        }
                        else
                        {
                            fix += index2;
                        }

                        result += add(fix);
                        result += add(mrt.GetStringFor("%ENTITY_NSQRT_MIDDLE%"));                        
                        
                        result += _read(n);
                        result += add(mrt.GetStringFor("%ENDENTITY_NSQRT%"));
                    }
                    else {
                        inLog = false;

                        // Because inLog has just been cleared, only inLimit decides whether the
                        // start and end phrases are added. They are looked up from the upper-cased
                        // name, for example %STARTENTITY_SQRT%.
                        if (!inLimit && !inLog)
                        {
                           result += add(mrt.GetStringFor("%STARTENTITY_" + t.ToUpper() + "%"));
                        }
                        
                        result += _read(n);

                        if (!inLimit && !inLog)
                        {
                            result += add(mrt.GetStringFor("%ENDENTITY_" + t.ToUpper() + "%"));
                        }
                    }
                    break;
            }

            return result;
        }

        private string ReadBrackets(XmlNode n)
        {
            string result = "";

            // Expects both the open and closed attributes, which Parse sets when the opening and
            // closing brackets are read. A phrase for the pair, stored under §START_open§closed§
            // and §END_open§closed§, wins; otherwise each bracket is read on its own.
            string open = n.Attributes["open"].Value;
            string closed = n.Attributes["closed"].Value;
            string start = mrt.GetStringFor("§START_" + open + "§" + closed + "§");
            string end = mrt.GetStringFor("§END_" + open + "§" + closed + "§");
            if (start != "" || end != "")
            {
                result += start;
                result += _read(n); 
                result += end;
            }
            else
            {
                result += mrt.GetStringFor("§" + open + "§");
                result += _read(n);
                result += mrt.GetStringFor("§" + closed + "§");
            }

            return result;
        }
       
    }
    #endregion
}
