/*
 * Converts LaTeX text into an XML equation document. StructuredLatex first builds an intermediate
 * tree, and Parser walks that tree's "expression" element recursively. The walk emits
 * EquationRoot, RowContainer, EquationRow and ChildEquations nodes holding TextEquation runs, plus
 * composite nodes for fractions, roots, decorations, indices, sums, integrals, limits and
 * brackets. The walk shares mutable state on the Parser instance (the output document, the current
 * system node, a pending new row and a FormatsManager handing out per-character format indices),
 * so Parse must run first to set that state up. MathReadingText separately loads a per-language
 * JSON dictionary of replacement words and applies it to strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Web.Script.Serialization;
using System.IO;

namespace it.fendania.MateMitica.Converter
{
    /// <summary>
    /// Holds a per-language map from keys to replacement words, read once at construction; lookups
    /// and substitutions never reload it.
    /// </summary>
    public class MathReadingText
    {
        /// <summary>
        /// Starts empty, so a missing or empty dictionary file leaves the instance usable:
        /// Substitute returns its input unchanged and GetStringFor returns "".
        /// </summary>
        private Dictionary<string, string> symbols = new Dictionary<string, string>();
        public MathReadingText(string langCode)
        {
            this.LoadDictionary(langCode);
        }

        /// <summary>
        /// The path is resolved against the process's current working directory, so "it" gives
        /// ./dict/math_it.dic wherever the program is started from. The file must be a JSON object
        /// of string keys to string values; a null deserialization result falls back to an empty
        /// map.
        /// </summary>
        private void LoadDictionary(string langCode)
        {
            string path = Path.GetFullPath("./dict/math_" + langCode + ".dic");
            if (File.Exists(path))
            {
                string strContents = File.ReadAllText(path);
                JavaScriptSerializer js = new JavaScriptSerializer();
                symbols = js.Deserialize<Dictionary<string, string>>(strContents) ?? new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Applies every entry in dictionary enumeration order, each Replace working on the output
        /// of the previous one, so a value inserted earlier can itself be matched by a later key.
        /// Each value is padded with one space on both sides, e.g. key "+" with value "plus" turns
        /// "a+b" into "a plus b".
        /// </summary>
        public string Substitute(string s)
        {
            foreach (KeyValuePair<string, string> entry in this.symbols)
            {
                s = s.Replace(entry.Key, " " + entry.Value + " ");
                
            }
            return s;
        }

        /// <summary>
        /// Linear scan returning the value for an exact, case-sensitive key match, or "" when the
        /// key is absent.
        /// </summary>
        public string GetStringFor(string key)
        {
            string v = "";
            foreach (KeyValuePair<string , string> entry in this.symbols)
            {
                if(entry.Key == key)
                {
                    v = entry.Value;
                    break;
                }
            }
            return v;
        }
    }

    /// <summary>
    /// Turns one LaTeX string into the equation XML format; per-call state lives in fields, so one
    /// instance must not run two parses at once.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// Intermediate tree built by StructuredLatex for the current call; only its "expression"
        /// and "reading" elements are read here.
        /// </summary>
        private XmlDocument lml;
        /// <summary>
        /// Output document; every node the helpers create belongs to it, which is why it must exist
        /// before createXMLRoot and any Add* call.
        /// </summary>
        private XmlDocument xmlDoc;
        /// <summary>
        /// The root ChildRows; each \newline appends a new EquationRow here.
        /// </summary>
        private XmlNode xmlRootNode;
        /// <summary>
        /// Collects one format entry per emitted character; its indices go into the Formats and
        /// Modes lists, and its contents are written to textManagerNode at the end of Parse.
        /// </summary>
        private FormatsManager formatsManager;
        /// <summary>
        /// TextManager placeholder created with the root and filled only after the whole tree is
        /// walked, because the formats are not known earlier.
        /// </summary>
        private XmlNode textManagerNode;
        /// <summary>
        /// ChildEquations inside the last left-curly bracket that has no closing bracket; an
        /// "equation" entity is only accepted while this is set.
        /// </summary>
        private XmlNode lastSystemNode = null;
        private XmlNode newRow = null; // the row that a \newline began, for what follows it
        /// <summary>
        /// Also serves as a progress trace: most methods store their own label in lastMethodName,
        /// so after an exception it names the step last entered.
        /// </summary>
        public GeneratorResult result;

        /// <summary>
        /// True until the first equation of the current system has been placed; later equations
        /// each get a new row.
        /// </summary>
        private bool firstSystemEquation = true;
        public bool validExpression = true;

        /// <summary>
        /// Flow: build the intermediate tree, record its XML and reading text, reset the system
        /// state, create a fresh output document with one empty row, walk the expression into it,
        /// then write the collected formats. Any exception during the walk is caught and returned
        /// in the result with ok false and empty output; lastMethodName then still names the
        /// failing step. An invalid LaTeX string returns ok false without touching xmlDoc.
        /// </summary>
        public GeneratorResult Parse(string text, string langCode)
        {
            result = new GeneratorResult();
            lml = new XmlDocument();
            StructuredLatex sl = new StructuredLatex();

            // A null return is how an unparsable input is signalled; the validity flag below
            // depends on it.
            XmlNode node = sl.LatexToXml(lml, text, langCode);

            validExpression = node != null;

            if (validExpression)
            {
                result.intermediate = node.OuterXml;
                XmlNode reading = node.SelectSingleNode("reading");
                result.reading = reading != null ? reading.InnerText : null;
            }

            
            // Cleared before each walk so a bracket or system from a previous call cannot make an
            // "equation" entity valid in this one.
            lastSystemNode = null;
            firstSystemEquation = true;

            if (validExpression)
            {   
                try
                {
                    xmlDoc = new XmlDocument();
                    formatsManager = new FormatsManager();

                    xmlRootNode = createXMLRoot();
                    // Row that receives the top-level content; it already ends with an empty
                    // TextEquation.
                    XmlNode rowCE = addXMLRow(xmlRootNode);

                    XmlNode innerNode = node.SelectSingleNode("expression");

                    ParseChildren(innerNode, rowCE);

                    // Must follow the walk, since each emitted character adds its format to
                    // formatsManager while ParseChildren runs.
                    formatsManager.addFormatsToNode(xmlDoc, textManagerNode);

                    result.ok = true;
                    result.result = xmlDoc.OuterXml;

                    // The rows only, without the declaration, root attributes or TextManager.
                    result.partialResult = xmlRootNode.InnerXml;

                    result.lastMethodName = "";
                    result.exception = null;
                }
                catch (Exception e)
                {
                    result.ok = false;
                    result.result = "";
                    result.partialResult = "";
                    result.exception = e;
                }
            }
            else
            {
                result.ok = false;
                result.lastMethodName = "LATEX invalid or malformed";
            }

            return result;
        }

        /// <summary>
        /// Parses each child in document order into xmlNode. When a child was a \newline, the
        /// pending row replaces xmlNode, so later siblings land in the new row. A null lmlNode is
        /// ignored, which makes a missing argument produce an empty stack rather than an error.
        /// </summary>
        private void ParseChildren(XmlNode lmlNode, XmlNode xmlNode)
        {
            result.lastMethodName = "ParseChildren";
            if (lmlNode!=null)
            {
                foreach (XmlNode childNode in lmlNode.ChildNodes)
                {
                    ParseExpression(childNode, xmlNode);
                    if (newRow != null)
                    {
                        // Only this loop's local target changes; the caller's row is untouched,
                        // and the field is cleared so the switch happens once per newline.
                        xmlNode = newRow;
                        newRow = null;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike ParseChildren this does not react to newRow, so a newline inside a sum argument
        /// does not move the following argument nodes.
        /// </summary>
        private void ParseExpressionsList(List<XmlNode> lmlNodes, XmlNode xmlNode)
        {
            result.lastMethodName = "ParseExpressionsLst";
            if (lmlNodes != null)
            {
                foreach (XmlNode lmlNode in lmlNodes)
                {
                    ParseExpression(lmlNode, xmlNode);
                }
            }
        }

        /// <summary>
        /// Dispatches on the intermediate element name; elements other than entity, brace, bracket
        /// and text are skipped without output.
        /// </summary>
        private void ParseExpression(XmlNode lmlNode, XmlNode xmlNode)
        {
            result.lastMethodName = "ParseExpression";
            if (lmlNode.Name == LatexUtilities.Element.entity)
            {
                ProcessEntity(lmlNode, xmlNode);
            }
            else if(lmlNode.Name == LatexUtilities.Element.brace)
            {
                // A brace only groups, so its children are emitted inline into the current row
                // with no wrapper node.
                ParseChildren(lmlNode, xmlNode);
            }
            else if (lmlNode.Name == LatexUtilities.Element.bracket)
            {
                ProcessBracket(lmlNode, xmlNode);
            }
            else if (lmlNode.Name == LatexUtilities.Element.text)
            {
                AddTextEquation(xmlNode, lmlNode.InnerText);
            }
        }

        /// <summary>
        /// Maps each entity name to an output construct. Decorations, indices and roots take one
        /// argument; fractions take two; sum and integral gather optional limits; "lim" becomes a
        /// bottom composite; system, equation and newline drive row structure. Any other name
        /// throws and fails the whole Parse. An entity without a "name" attribute throws when the
        /// attribute is read.
        /// </summary>
        private void ProcessEntity(XmlNode lmlNode, XmlNode xmlNode)
        {
            result.lastMethodName = "ProcessEntity";
            if (lmlNode != null)
            {
                string name = lmlNode.Attributes["name"].Value;
                if (name == "frac" || name== "dfrac" || name == "tfrac" || name == "sfrac")
                {
                    // Only sfrac is drawn slanted; frac, dfrac and tfrac all produce the same
                    // DivRegular node.
                    string operationType =( name == "sfrac")? "DivSlanted" : "DivRegular";
                    AddOperationWith2Arguments(lmlNode, xmlNode, operationType);
                }
                // ACCENTED VARIES
                else if (name == "overline")
                {
                    AddOperationWith1Argument(lmlNode, xmlNode, "Decorated", "Bar", "Top");
                }
                else if (name == "vec")
                {
                    AddOperationWith1Argument(lmlNode, xmlNode, "Decorated", "RightArrow", "Top");
                }
                else if (name == "overarc")
                {
                    AddOperationWith1Argument(lmlNode, xmlNode, "Decorated", "Parenthesis", "Top");
                }
                else if (name == "widehat")
                {
                    AddOperationWith1Argument(lmlNode, xmlNode, "Decorated", "Hat", "Top");
                }
                // INDEXES
                else if (name == "_")
                {
                    // Sub and Super carry their Position parameter as Right; see
                    // AddOperationWith1Argument.
                    AddOperationWith1Argument(lmlNode, xmlNode, "Sub");
                }
                else if (name == "^")
                {
                    AddOperationWith1Argument(lmlNode, xmlNode, "Super");
                }
                // ROOT
                else if (name.StartsWith("sqrt"))
                {
                    // The root index is taken from the entity name itself, padded, de-symbolized
                    // and trimmed, so an index made only of spaces counts as absent and gives a
                    // plain SquareRoot.
                    string o = " " + LatexUtilities.GetIndex(name) + " ";
                    o = LatexUtilities.DeSymbolizeSpecialCharacters(o, true).Trim();
                    if (o != "")
                        AddOperationWith1ArgumentIncludingIndex(lmlNode, xmlNode, "nRoot", o);      
                    else
                        AddOperationWith1Argument(lmlNode, xmlNode, "SquareRoot");
                }
                // OPERATORS
                else if (name == "limits")
                {
                    // just process next entity "lim"
                }
                  
                else if (name == "sum")
                {
                    AddOperationSignWithOptionalLimits(lmlNode, xmlNode, "Sum", false);
                }
                else if (name == "int")
                {
                    AddOperationSignWithOptionalLimits(lmlNode, xmlNode, "Integral", false);
                }
                else if (name == "lim")
                {
                    // The entity name is passed on as the literal text shown above the argument,
                    // so the output reads "lim".
                    AddOperationSignBottom(lmlNode, xmlNode, name);
                }
                // EQUATION SYSTEMS
                else if (name == "system")
                {
                    // Resets the counter so the first equation of this system reuses the current
                    // row instead of opening a new one.
                    firstSystemEquation = true;
                    ParseChildren(lmlNode, xmlNode);
                }
                else if (name == "equation")
                {
                    if (lastSystemNode != null)
                    {
                        if (!firstSystemEquation)
                        {
                            // xmlNode is a ChildEquations whose grandparent is the ChildRows of
                            // the system bracket, so each later equation gets its own EquationRow
                            // there. Every equation of one system receives the same xmlNode from
                            // the system's ParseChildren loop, so all of them end up as sibling
                            // rows.
                            xmlNode = AddEquationStack(xmlNode.ParentNode.ParentNode);
                        }
                        firstSystemEquation = false;
                        ParseChildren(lmlNode, xmlNode);
                    }
                    else
                    {
                        throw new Exception("Equation without system error: " + name);
                    }
                }
                // LINE BREAK
                else if (name == "newline")
                {
                    // Only records the new row; the enclosing ParseChildren loop switches to it
                    // before the next sibling.
                    newRow = addNewLine();
                }
                else
                {
                    throw new Exception("Parser unrecognized entity: " + name);
                }
            }
            else
            {
                throw new Exception("Undefined StructuredLatex document");
            }
        }

        /// <summary>
        /// Emits a bracket composite whose element name depends on which sides are present. Its
        /// parameters list one BracketSignType per present side, opening first. The bracketed
        /// content goes into one inner stack, with empty TextEquation slots before and after the
        /// composite in the outer row.
        /// </summary>
        private void ProcessBracket(XmlNode lmlNode, XmlNode xmlNode)
        {
            // A missing attribute becomes null; FindBracketType is expected to return "" for a
            // side without a bracket, which the checks below rely on.
            string open = lmlNode.Attributes["open"] != null ? lmlNode.Attributes["open"].Value : null;
            string closed = lmlNode.Attributes["closed"] != null ? lmlNode.Attributes["closed"].Value : null;

            string openBracketType = LatexUtilities.FindBracketType(open);
            string closedBracketType = LatexUtilities.FindBracketType(closed);

            string c = LatexUtilities.FindBracketNodeType(openBracketType, closedBracketType);

            XmlNode composite = xmlDoc.CreateElement(c);
            XmlNode parameters = xmlDoc.CreateElement("parameters");
            composite.AppendChild(parameters);

            if (openBracketType != "")
            {
                XmlNode openSignNode= xmlDoc.CreateElement("BracketSignType");
                openSignNode.InnerText = openBracketType;
                parameters.AppendChild(openSignNode);
            }
            if (closedBracketType != "")
            {
                XmlNode closeSignNode = xmlDoc.CreateElement("BracketSignType");
                closeSignNode.InnerText = closedBracketType;
                parameters.AppendChild(closeSignNode);
            }

            AddTextEquation(xmlNode, "");

            xmlNode.AppendChild(composite);
            XmlNode innerXmlNode = AddInnerStack(composite);
            // A left curly brace with no closing side is treated as an equation system, so
            // equations parsed inside it are allowed and stacked in this inner node.
            if (openBracketType == "LeftCurly" && closedBracketType == "")
            {
                lastSystemNode = innerXmlNode;
            }
            ParseChildren(lmlNode, innerXmlNode);

            AddTextEquation(xmlNode, "");
        }

        /// <summary>
        /// Adds a fresh EquationRow with its leading empty TextEquation to the root ChildRows and
        /// writes a trace line to the console.
        /// </summary>
        private XmlNode addNewLine()
        {
            result.lastMethodName = "addNewLine";

            XmlNode xmlNode = addXMLRow(xmlRootNode);

            Console.WriteLine("------------ NEWLINE");
            return xmlNode;
        }


        /// <summary>
        /// Create the root node for XML document
        /// <EquationRoot fileVersion = "1.4" appVersion="1.0.6690.21915">
        /// </summary>
        /// 
        private XmlNode createXMLRoot()
        {
            // Builds declaration, EquationRoot with its two version attributes, an empty
            // TextManager and RowContainer/ChildRows, in that order. The TextManager comes before
            // the rows so that Parse can later fill it in place. Returns the ChildRows that holds
            // every top-level row.
            result.lastMethodName = "createXMLRoot";
            XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);

            xmlDoc.AppendChild(xmldecl);

            XmlNode equationRoot = xmlDoc.CreateElement("EquationRoot");

            XmlAttribute versionAttribute = xmlDoc.CreateAttribute("fileVersion");
            versionAttribute.Value = "1.4";
            equationRoot.Attributes.Append(versionAttribute);

            versionAttribute = xmlDoc.CreateAttribute("appVersion");
            versionAttribute.Value = "1.0.6690.21915";
            equationRoot.Attributes.Append(versionAttribute);

            xmlDoc.AppendChild(equationRoot);

            // Ex: <TextManager>
            //      <Formats>
            //        <TextFormat>
            //          <FontSize>100</FontSize>
            //          <FontType>STIXGeneral</FontType>
            //          <FontStyle>Normal</FontStyle>
            //          <Underline>false</Underline>
            //          <FontWeight>Normal</FontWeight>
            //          <Brush>#FF000000</Brush>
            //        </TextFormat>
            //      </Formats>
            //    </TextManager>
            textManagerNode = xmlDoc.CreateElement("TextManager");
            xmlDoc.SelectSingleNode("/EquationRoot").AppendChild(textManagerNode);

            // <RowContainer>
            //   <ChildRows>
            // </RowContainer>
            string ecBasePath = "/EquationRoot" + "/" + "RowContainer";
            XmlNode r = xmlDoc.CreateElement("RowContainer");
            xmlDoc.SelectSingleNode("/EquationRoot").AppendChild(r);
            XmlNode ch = xmlDoc.CreateElement("ChildRows");
            xmlDoc.SelectSingleNode(ecBasePath).AppendChild(ch);
            return xmlDoc.SelectSingleNode(ecBasePath + "/" + "ChildRows");

        }

        /// <summary>
        /// Create a TextManager node holding a default text format
        /// </summary>
        /// <returns></returns>
        private XmlNode generateTextManager()
        {
            // Builds a detached TextManager with one TextFormat at font size 40; it is not
            // attached to the document, so a caller has to append it.
            result.lastMethodName = "generateTextManager";

            XmlElement tmNode = xmlDoc.CreateElement("TextManager");
            
            XmlNode fNode = xmlDoc.CreateElement("Formats");
            // TextFormat
            XmlNode tfNode = xmlDoc.CreateElement("TextFormat");
            // FontSize
            XmlNode fsNode = xmlDoc.CreateElement("FontSize");
            fsNode.InnerText = "40";
            // FontType
            XmlNode ftNode = xmlDoc.CreateElement("FontType");
            ftNode.InnerText = "STIXGeneral";
            // FontStyle
            XmlNode fstNode = xmlDoc.CreateElement("FontStyle");
            fstNode.InnerText = "Normal";
            // Underline
            XmlNode unNode = xmlDoc.CreateElement("Underline");
            unNode.InnerText = "false";
            // FontWeight
            XmlNode fwNode = xmlDoc.CreateElement("FontWeight");
            fwNode.InnerText = "Normal";

            // Brush
            XmlNode bNode = xmlDoc.CreateElement("Brush");
            bNode.InnerText = "#FF000000";

            tfNode.AppendChild(fsNode);
            tfNode.AppendChild(ftNode);
            tfNode.AppendChild(fstNode);
            tfNode.AppendChild(unNode);
            tfNode.AppendChild(fwNode);
            tfNode.AppendChild(bNode);
            // AppendChild returns the node it appended, so this nests TextFormat inside Formats
            // inside TextManager.
            tmNode.AppendChild(fNode).AppendChild(tfNode);
            return tmNode;
        }

        /// <summary>
        /// Add an EquationRow with its ChildEquations to the given rows
        /// </summary>
        /// <param name="childRows"></param>
        /// <returns></returns>
        private XmlNode addXMLRow(XmlNode childRows)
        {
            // Every row starts with an empty TextEquation so text added next merges into it;
            // returns the ChildEquations where content is appended.
            result.lastMethodName = "addXMLRow";
            XmlNode er = xmlDoc.CreateElement("EquationRow");
            XmlNode cer = xmlDoc.CreateElement("ChildEquations");
            XmlNode ret = childRows.AppendChild(er).AppendChild(cer);
            AddTextEquation(ret, "");
            return ret;
        }

        
        /// <summary>
        /// <Node name>
        ///     <RowContainer>
        ///         <ChildRows>
        ///            <EquationRow>
        ///                <ChildEquations>
        ///            </EquationRow>
        ///          </ChildRows>
        ///      </RowContainer>
        /// </Node-name>
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private XmlNode AddInnerStack(XmlNode node)
        {
            // Returns the innermost ChildEquations. Each call appends another RowContainer to
            // node, so a composite's stacks appear in argument order, e.g. numerator then
            // denominator, or radicand then index.
            result.lastMethodName = "AddInnerStack";
            XmlNode rc = xmlDoc.CreateElement("RowContainer");
            XmlNode ch = xmlDoc.CreateElement("ChildRows");
            XmlNode er = xmlDoc.CreateElement("EquationRow");
            XmlNode ce = xmlDoc.CreateElement("ChildEquations");
            return node.AppendChild(rc).AppendChild(ch).AppendChild(er).AppendChild(ce);
        }

        /// <summary>
        /// Create an XML node for equations stack 
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private XmlNode AddEquationStack(XmlNode node)
        {
            // Appends a new row to an existing ChildRows, used for the second and later equations
            // of a system.
            result.lastMethodName = "AddEquationStack";
            XmlNode er = xmlDoc.CreateElement("EquationRow");
            XmlNode ce = xmlDoc.CreateElement("ChildEquations");
            return node.AppendChild(er).AppendChild(ce);
        }


        /// <summary>
        /// <TextEquation>
        ///   <Text>variable name</Text>
        ///   <Formats>0,1,2,3,4,5</Formats>
        ///   <Modes>2,1,2,1,2,2</Modes>
        /// </TextEquation>
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="text"></param>
        private void AddTextEquation(XmlNode xmlNode, string text)
        {
            // Text that is non-empty but only whitespace is dropped; "" is kept and either creates
            // an empty placeholder TextEquation or merges as a no-op into the last one. Non-empty
            // text is appended to the row's last TextEquation when there is one, so consecutive
            // text becomes one run. Formats and Modes each grow by one index per character.
            result.lastMethodName = "AddTextEquation";
            // create a TextEquation node unless text is only space
            if (text.Trim() != "" || text == "")
            {
                XmlNode textEquation = AddOrMergeTextEquation(xmlNode);
                XmlNode nText = null;
                XmlNode nFormats = null;
                XmlNode nModes = null;

                if (textEquation == null)
                {
                    nText = xmlDoc.CreateElement("Text");
                    nFormats = xmlDoc.CreateElement("Formats");
                    nModes = xmlDoc.CreateElement("Modes");
                }
                else
                {
                    nText = textEquation.SelectSingleNode("Text");
                    nFormats = textEquation.SelectSingleNode("Formats");
                    nModes = textEquation.SelectSingleNode("Modes");
                }

                string dsSt = LatexUtilities.DeSymbolizeSpecialCharacters(text, false);
                // An operator string is formatted as a symbol even when it contains letters.
                bool asOperator = LatexUtilities.isOperator(text);

                // Text, Formats and Modes must stay in step: one character, one format entry and
                // one mode entry each.
                nText.InnerText += dsSt;
                nFormats.InnerText += addFormats(nFormats.InnerText, dsSt,asOperator);
                nModes.InnerText += addFormats(nModes.InnerText, dsSt);

                if (textEquation == null)
                {
                    textEquation = xmlDoc.CreateElement("TextEquation");
                    textEquation.AppendChild(nText);
                    textEquation.AppendChild(nFormats);
                    textEquation.AppendChild(nModes);        
                    xmlNode.AppendChild(textEquation);
                }
            }
        }

        /// <summary>
        /// Returns the row's last child when it is a TextEquation, so text is only merged with a
        /// run directly before it, never across a composite node; otherwise null.
        /// </summary>
        private XmlNode AddOrMergeTextEquation(XmlNode xmlNode)
        {
            XmlNode textEquation = null;
            if (xmlNode != null && xmlNode.ChildNodes.Count > 0)
            {
                var latestXmlNode = xmlNode.ChildNodes[xmlNode.ChildNodes.Count - 1];
                if (latestXmlNode.Name == "TextEquation")
                {
                    textEquation = latestXmlNode;
                }
            }
            return textEquation;
        }

        /// <summary>
        /// Returns the comma-separated format indices for str, prefixed by a comma when the
        /// existing list text is non-empty. Example: existing "0,1", str "x2", with indices a for
        /// the letter and b for the digit, builds ",a,b," and drops the final comma, and the caller
        /// appends that to get "0,1,a,b". Empty str returns "" and asks formatsManager for nothing.
        /// </summary>
        private string addFormats(string text, string str, bool asOperator=false)
        {
            result.lastMethodName = "addFormats";
            string f = "";
            if (str.Length > 0)
            {
                if (text.Length > 0)
                    f += ",";
                for (int i = 0; i < str.Length; i++)
                {
                    var c = str[i];
                    int n = 0;
                    if (Char.IsLetter(c) && !asOperator)
                        n = formatsManager.addBaseLetterFormat();
                    else
                        n = formatsManager.addBaseNumberSymbolFormat();
                    f += n.ToString() + "," ;
                }
                // Removes the trailing comma left by the loop; safe here because str had at least
                // one character.
                f= f.Substring(0, f.Length-1);
            }
            return f;
        }

      

        /// <summary>
        /// Looks for a direct child of that name and creates and appends one only if none exists.
        /// </summary>
        private XmlNode GetOrAddChildNode(XmlNode xmlNode, string name)
        {
            XmlNode node = xmlNode.SelectSingleNode(name);
            if (node == null)
            {
                node = xmlDoc.CreateElement(name);
                xmlNode.AppendChild(node);
            }
            return node;
        }
        //<parameters>
        //   <Position>Left</Position>
        //</parameters>
        private XmlNode AddParametersPosition(XmlNode xmlnode, string pos)
        {
            result.lastMethodName = "AddParameterPosition";
            XmlNode par = GetOrAddChildNode(xmlnode, "parameters");

            // Position is first found or created directly under xmlnode and then moved into
            // parameters by AppendChild, since appending a node already in the tree relocates it.
            XmlNode pos_node = GetOrAddChildNode(xmlnode, "Position");
            pos_node.InnerText = pos;
            par.AppendChild(pos_node);
            
            return pos_node;
        }
        // <parameters>
        //   <DecorationType>Bar</DecorationType>
        //</parameters>
        private XmlNode AddParametersDecorationType(XmlNode xmlNode, string type)
        {
            result.lastMethodName = "AddParameterDecorationType";

            XmlNode par = GetOrAddChildNode(xmlNode, "parameters");

            // Same move as in AddParametersPosition, ending with DecorationType inside parameters.
            XmlNode dectype_node = GetOrAddChildNode(xmlNode, "DecorationType");
            dectype_node.InnerText = type;
            par.AppendChild(dectype_node);

            return dectype_node;
        }
        // <parameters>
        // Sign operator
        //  <SignCompositeSymbol>Integral</SignCompositeSymbol>
        //</parameters>
        // With or without bool
        //<parameters>
        //  <SignCompositeSymbol>Integral</SignCompositeSymbol>
        //  <System.Boolean>false</System.Boolean>
        //</parameters>
        private XmlNode AddParametersSymbol(XmlNode xmlNode, string key, bool? systemBoolean)
        {
            result.lastMethodName = "AddParameterSymbol";

            XmlNode par = GetOrAddChildNode(xmlNode, "parameters");

            XmlNode symbol_node = xmlDoc.CreateElement("SignCompositeSymbol");
            symbol_node.InnerText = key;
            par.AppendChild(symbol_node);
            // Boolean emitted in lowercase, e.g. false becomes "false"; a null value omits the
            // element.
            if (systemBoolean != null)
            {
                XmlNode bool_node = xmlDoc.CreateElement("System.Boolean");
                bool_node.InnerText = systemBoolean.ToString().ToLower();
                par.AppendChild(bool_node);
            }
            // parameters is already a child, so this append moves it to the end of xmlNode and
            // returns it; on a freshly created sign node it is the only child.
            return xmlNode.AppendChild(par);

        }

        /// <summary>
        /// Wraps a single argument in a composite node of the given type. Sub and Super are
        /// positioned Right; Decorated also gets its decoration type and position. The entity's
        /// children are parsed into the inner stack. The outer row gets empty TextEquation slots
        /// before and after, so text on either side does not merge across the composite.
        /// </summary>
        private void AddOperationWith1Argument(XmlNode lmlNode, XmlNode xmlNode, string operationType, string decorationType="", string decorationPosition="")
        {
            result.lastMethodName = "AddOperation1";
            AddTextEquation(xmlNode, "");
            XmlNode operationNode = xmlDoc.CreateElement(operationType);

            xmlNode.AppendChild(operationNode);
            if (operationType == "Sub" || operationType == "Super")
                AddParametersPosition(operationNode, "Right");
            else if (operationType == "Decorated")
            {
                AddParametersDecorationType(operationNode, decorationType);
                AddParametersPosition(operationNode, decorationPosition);
            }

            XmlNode inXmlNode = AddInnerStack(operationNode);
            ParseChildren(lmlNode, inXmlNode);

            AddTextEquation(xmlNode, "");
        }

        private void AddOperationWith1ArgumentIncludingIndex(XmlNode lmlNode, XmlNode xmlNode, string operationType, string index)
        {
            result.lastMethodName = "AddOperation1Index";
            AddTextEquation(xmlNode, "");
            XmlNode operationNode = xmlDoc.CreateElement(operationType);
           
            xmlNode.AppendChild(operationNode);

            XmlNode inXmlNode = AddInnerStack(operationNode);
            // Only the entity's first child is the radicand; the index text comes from the entity
            // name and goes into a second stack after it.
            ParseChildren(lmlNode.ChildNodes.Item(0), inXmlNode);

            XmlNode index0Node = AddInnerStack(operationNode);
            AddTextEquation(index0Node, index);

            AddTextEquation(xmlNode, "");
        }

        /// <summary>
        /// The first two children of the entity are numerator and denominator, each in its own
        /// stack in that order; further children are ignored.
        /// </summary>
        private void AddOperationWith2Arguments(XmlNode lmlNode, XmlNode xmlNode, string operationType)
        {
            result.lastMethodName = "AddOperation2";
            AddTextEquation(xmlNode, "");
            XmlNode operationNode = xmlDoc.CreateElement(operationType);

            xmlNode.AppendChild(operationNode);

            XmlNode inXml0Node = AddInnerStack(operationNode);
            ParseChildren(lmlNode.ChildNodes.Item(0), inXml0Node);
            
            XmlNode inXml1Node = AddInnerStack(operationNode);
            ParseChildren(lmlNode.ChildNodes.Item(1), inXml1Node);

            AddTextEquation(xmlNode, "");
        }

        /// <summary>
        /// Builds a two-stack bottom composite: the operator name as text, then the entity's first
        /// child as the expression under it. Remaining children are parsed after the composite,
        /// directly into the outer row.
        /// </summary>
        private void AddOperationSignBottom(XmlNode lmlNode, XmlNode xmlNode, string operatorName)
        {
            AddTextEquation(xmlNode, "");

            XmlNode operationNode = xmlDoc.CreateElement("CompositeBottom");

            xmlNode.AppendChild(operationNode);

            XmlNode nameNode = AddInnerStack(operationNode);
            AddTextEquation(nameNode, operatorName);


            XmlNode inXmlNode = AddInnerStack(operationNode);
            ParseChildren(lmlNode.ChildNodes[0], inXmlNode);

            for (int i = 1; i < lmlNode.ChildNodes.Count; i++)
            {
                ParseExpression(lmlNode.ChildNodes[i], xmlNode);
            }
        }

        /// <summary>
        /// Builds a sign node of the shape chosen by GetsArgumentAndLimits, with the symbol
        /// parameters first and then stacks for argument, lower and upper limit, each only when
        /// present. The sign node is attached to the row only after its content is built. Example:
        /// a sum entity whose children are "_" with i=1, "^" with n, and x gives SignBottomTop with
        /// stacks [x], [i=1], [n].
        /// </summary>
        private void AddOperationSignWithOptionalLimits(XmlNode lmlNode, XmlNode xmlNode, string key, bool? systemBoolean)
        {
            result.lastMethodName = "AddSignWithOptionalLimits";
            XmlNode lower = null;
            XmlNode upper = null;
            List<XmlNode> argumentNodes = new List<XmlNode>();

            AddTextEquation(xmlNode, "");

            string t = GetsArgumentAndLimits(lmlNode, ref argumentNodes, ref lower, ref upper);

            XmlNode signNode = xmlDoc.CreateElement(t);

            AddParametersSymbol(signNode, key, systemBoolean);

            if (argumentNodes.Count > 0)
            {
                XmlNode argumentsNode = AddInnerStack(signNode);
                ParseExpressionsList(argumentNodes, argumentsNode);
            }

            if (lower != null)
            {
                XmlNode lnode = AddInnerStack(signNode);
                ParseExpression(lower, lnode);
            }
            if (upper != null)
            {
                XmlNode unode = AddInnerStack(signNode);
                ParseExpression(upper, unode);
            }

            xmlNode.AppendChild(signNode);
            AddTextEquation(xmlNode, "");
        }

        /// <summary>
        /// Splits the entity's children: the first "_" and first "^" entities supply lower and
        /// upper limits (their first child only), and every other child, including a repeated "_"
        /// or "^", becomes part of the argument. An entity without a name attribute counts as an
        /// argument. The return value names the sign node by which limits exist, e.g. only a lower
        /// limit gives SignSub.
        /// </summary>
        private string GetsArgumentAndLimits(XmlNode lmlNode, ref List<XmlNode> argumentNodes, ref XmlNode lowerNode, ref XmlNode upperNode)
        {
            string t = "";
            lowerNode = null;
            upperNode = null;
            if (lmlNode != null)
            {
                foreach (XmlNode childNode in lmlNode.ChildNodes)
                {
                    if (childNode.Name == LatexUtilities.Element.entity)
                    {
                        string n = childNode.Attributes["name"] != null ? childNode.Attributes["name"].Value : "";
                        if (n == "_")
                        {
                            if (lowerNode == null)
                                lowerNode = childNode.FirstChild;
                            else
                                argumentNodes.Add(childNode);
                        }
                        else if (n == "^")
                        {
                            if(upperNode == null)
                                upperNode = childNode.FirstChild;
                            else
                                argumentNodes.Add(childNode);
                        }
                        else
                        {
                            argumentNodes.Add(childNode);
                        }
                    }
                    else
                    {
                        argumentNodes.Add(childNode);
                    }
                }
            }

            if(lowerNode !=null && upperNode !=null)
            {
                t = "SignBottomTop";
            }
            else if(lowerNode != null && upperNode ==null)
            {
                 t = "SignSub";
            }
            else if (lowerNode == null && upperNode != null)
            {
                t = "SignSuper";
            }
            else
            {
                t = "SignSimple";
            }
            return t;
        }
    }

    /// <summary>
    /// Plain data holder pairing a node with a remaining-argument count and two reference strings;
    /// no behaviour is attached to it.
    /// </summary>
    public class NodeData
    {
        public XmlNode node;
        public int argsLeft;
        public string refType = "";
        public string refName = "";
    }
}
