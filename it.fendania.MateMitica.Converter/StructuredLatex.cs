/*
 * Converts a LaTeX math string into an XML tree of brace, bracket, entity and text elements, then
 * stores a spoken reading of that tree. LatexToXml builds the skeleton (source, reading and
 * expression elements). Parse then walks the prepared text token by token through the shared
 * cursor p, and a stack of NodeData frames records where to return once an entity has received its
 * arguments or a brace or bracket closes. addItem attaches each element to currentNode and may
 * descend into it, while CloseEntity and CloseBrace count arguments down and climb back up.
 * LatexToXml resets this state, so an instance can convert several strings one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace it.fendania.MateMitica.Converter
{
    #region ===== STRUCTUREDLATEX =====
    public class StructuredLatex
    {
        /// <summary>
        /// Characters that end a key in findKey. Because "{" is one of them, "\frac{a}" stops after
        /// "frac".
        /// </summary>
        string[] separatingChars = { " ", @"\" ,"{","}","\n","\r","^","_"};
        /// <summary>
        /// Each frame holds the node to return to, the number of arguments still due (argsLeft),
        /// and whether a brace, a bracket or an entity opened it.
        /// </summary>
        private Stack<NodeData> stack;
        private XmlNode currentNode;
        /// <summary>
        /// The shared read position in the prepared text. Parse advances it directly, and findKey
        /// advances it through its ref parameter.
        /// </summary>
        private int p;
        
        /// <summary>
        /// The system element most recently opened by BEGINSYSTEM, which lets SYSTEMEQUATION return
        /// to it and start a sibling equation.
        /// </summary>
        private XmlNode lastSystemNode;

        /// <summary>
        /// Returns the structuredlatex root, or null when Parse fails; on failure the partly built
        /// tree stays in lml and no reading is added. lml must be empty, because InitLmlDoc appends
        /// a declaration and a root element and an XmlDocument accepts only one root.
        /// </summary>
        public XmlNode LatexToXml(XmlDocument lml, string latex ,string langCode)
        {
            // Resetting the cursor, the system marker and the stack on each call lets one instance
            // convert several strings in turn.
            p = 0;

            lastSystemNode = null;

            //prepare the text
            string text = LatexUtilities.PrepareText(latex);

            stack = new Stack<NodeData>();

            // prepare the xml structure of the object
            XmlNode root = InitLmlDoc(lml, latex);

            // parse the body of the text
            XmlNode expressionNode = root.SelectSingleNode("./expression");

            if (Parse(lml, expressionNode, text))
            {
                // retrieve the reading
                var reader = new StructuredLatexReader(langCode);
                // The reader walks lml itself, so it sees the expression that was just built.
                var str = reader.Read(lml);

                // add the reading to the Xml file

                var readingNode = lml.SelectSingleNode("/structuredlatex/reading");

                if (readingNode != null)
                {
                    var cdataNode = lml.CreateCDataSection(str);
                    readingNode.AppendChild(cdataNode);
                }


                return root;
            }

            return null;

        }
        /// <summary>
        /// The source element keeps the original latex in CDATA, not the prepared text. The reading
        /// element stays empty until LatexToXml fills it.
        /// </summary>
        private XmlNode InitLmlDoc(XmlDocument lml, string text)
        {
            XmlDeclaration dec = lml.CreateXmlDeclaration("1.0", "utf-8", null);
            lml.AppendChild(dec);

            XmlNode root = lml.CreateElement("structuredlatex");
            lml.AppendChild(root);

            XmlNode lxnode = lml.CreateElement("source");
            XmlNode cdataNode = lml.CreateCDataSection(text);
            lxnode.AppendChild(cdataNode);
            root.AppendChild(lxnode);

            XmlNode readingNode = lml.CreateElement("reading");
            root.AppendChild(readingNode);

            XmlNode math = lml.CreateElement("expression");
            root.AppendChild(math);

            return root;      
        }

        /// <summary>
        /// Runs until the text ends or the first structural error: a "}" or a closing bracket when
        /// the stack is empty. Elements still open at the end are left as they are.
        /// </summary>
        private bool Parse(XmlDocument lml, XmlNode node, string text)
        {
            bool ok = true;
            currentNode = node;

            while (ok && p < text.Length)
            {
                string c = text.Substring(p, 1);

                if (c == "{")
                {
                    p++;
                    // p is advanced before OpenBrace so the same brace is not read twice.
                    OpenBrace(lml);
                }
                else if (c == "}")
                {
                    p++;                    
                    if (stack.Count > 0)
                    {
                        CloseBrace();
                    }
                    else
                    {
                        // An unmatched "}" fails the whole conversion.
                        ok = false;
                    }
                }
                else if (c == @"\")
                {
                    p++;
                    // With isEntity set to true, findKey reads the command name after the
                    // backslash, for example "frac" from "\frac{a}{b}", and leaves p on the "{".
                    string key = findKey(text, ref p, true);
                    string bracket = "";
                    if(LatexUtilities.bracketsList.Contains(key))
                    {
                        bracket = key;
                    }

                    if (bracket != "")
                    {
                        if (LatexUtilities.openBracketsList.Contains(bracket))
                        {
                            // The opening bracket becomes a container element with an open
                            // attribute, and currentNode moves into it. The frame pushed next
                            // stores that element, so the closing bracket can mark it and climb
                            // out to its parent.
                            addItem(lml, LatexUtilities.Element.bracket, "", bracket, "", false, true);

                            NodeData nodeData = new NodeData();
                            nodeData.node = currentNode;
                            nodeData.argsLeft = 1;
                            nodeData.refType = LatexUtilities.Element.bracket;
                            nodeData.refName = bracket;
                            stack.Push(nodeData);
                        }
                        else if (LatexUtilities.closedBracketsList.Contains(bracket))
                        {
                            if (stack.Count > 0)
                            {
                                // The top frame is popped, its node receives the closed attribute,
                                // and the walk resumes at that node's parent.
                                NodeData nodeData = stack.Pop();
                                addAttribute(lml, nodeData.node, "closed", bracket);
                                currentNode = nodeData.node.ParentNode;
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                    }
                    else // is an entity
                    {
                        // WARNING: the stopper is '\'. If the last one char is '\', stop removing it! Special case!
                        if (key.EndsWith(LatexUtilities.entityStopper))
                        {
                            key = key.Substring(0, key.Length - 1);
                        }

                        if (key == "newline")
                        {
                            addItem(lml, LatexUtilities.Element.entity, key, "", "", false, false);
                        }
                        else if (key == "BEGINSYSTEM")
                        {
                            // A system becomes an entity named system with a first equation entity
                            // already open inside it, so the items that follow land in that
                            // equation.
                            addItem(lml, LatexUtilities.Element.entity, "system", "", "", false, true);
                            lastSystemNode = currentNode;
                            addItem(lml, LatexUtilities.Element.entity, "equation", "", "", false, true); // add the first equation of the system
                        }
                        else if (key == "SYSTEMEQUATION" && lastSystemNode != null)
                        {
                            // CloseEntity lets the finished equation count as an argument if an
                            // entity frame is waiting. The walk then returns to the system node,
                            // so the new equation becomes a sibling of the previous one.
                            CloseEntity();
                            currentNode = lastSystemNode;
                            addItem(lml, LatexUtilities.Element.entity, "equation", "", "", false, true); // add the new equation of the system                      
                        }
                        else if (key == "ENDSYSTEM")
                        {
                            CloseEntity();
                            if (lastSystemNode != null)
                                currentNode = lastSystemNode.ParentNode; // what follows the system comes after it
                            lastSystemNode = null;
                        }
                        else if (key == "systembegin" || key == "systemend")
                        {
                        }
                        else
                        {
                            // Commands without arguments, such as \alpha, become plain text that
                            // holds the command name. All other commands become entity elements.
                            int numArgs = findNumArgs(key);

                            if (numArgs != 0)
                            {
                                // A negative count marks operators such as \sum. The element gets
                                // limits set to true and becomes currentNode.
                                addItem(lml, LatexUtilities.Element.entity, key, "", "", (numArgs < 0), true);

                                //  stack the node?
                                NodeData nodeData = new NodeData();
                                // The frame stores the entity's parent, so the walk climbs out of
                                // the entity once argsLeft reaches zero. \frac, for example, waits
                                // for two arguments.
                                nodeData.node = currentNode.ParentNode;
                                nodeData.argsLeft = Math.Abs(numArgs);
                                nodeData.refType = LatexUtilities.Element.entity;
                                nodeData.refName = key;

                                stack.Push(nodeData);
                            }
                            else
                            {
                                addItem(lml, LatexUtilities.Element.text, "", "", key, false, false);
                            }
                        }
                    }
                }
                else if (c == "_" || c == "^")
                {
                    p++; // skip the separator
                    // Subscripts and superscripts become entities named "_" or "^" that expect one
                    // argument. In "x^2", the text 2 fills that argument, and CloseEntity returns
                    // the walk to the expression.
                    addItem(lml, LatexUtilities.Element.entity, c, "", "", false, true);

                    //  stack the node?
                    NodeData nodeData = new NodeData();
                    nodeData.node = currentNode.ParentNode;
                    nodeData.argsLeft = 1;
                    nodeData.refType = LatexUtilities.Element.entity;
                    nodeData.refName = c;

                    stack.Push(nodeData);
                }
                else
                {
                    // Any other run, such as digits or letters, is read as text. findKey always
                    // advances p by at least one, so spaces and line breaks are skipped here
                    // without the loop stalling.
                    string key= findKey(text, ref p, false);
                    if(key != "")
                    { 
                        addItem(lml, LatexUtilities.Element.text, "", "", key, false, false);
                        // A bare text token counts as one argument of an entity waiting on top of
                        // the stack.
                        CloseEntity();
                    }

                    
                }
            }

            return ok;
        }
        /// <summary>
        /// Only entity frames are counted down. A brace or bracket on top is left alone, so its
        /// content can hold several tokens.
        /// </summary>
        private void CloseEntity()
        {
            if (stack.Count > 0)
            {
                NodeData nodeData = stack.Peek();

                if (nodeData.refType == LatexUtilities.Element.entity)
                {
                    nodeData.argsLeft--;
                    if (nodeData.argsLeft <= 0)
                    {
                        nodeData = stack.Pop();
                        currentNode = nodeData.node;
                    }
                }
            }
        }
        private void OpenBrace(XmlDocument lml)
        {
            NodeData nodeData = new NodeData();
            // The frame records the node outside the brace, and the brace element itself becomes
            // currentNode.
            nodeData.node = currentNode;
            nodeData.argsLeft = 1;
            nodeData.refType = LatexUtilities.Element.brace;
            nodeData.refName = LatexUtilities.Element.brace;
            stack.Push(nodeData);

            addItem(lml, LatexUtilities.Element.brace, "", "", "", false, true);
        }

        private void CloseBrace()
        {            
            // Pops this brace's frame and climbs to the node it stored. If the popped frame was
            // not a brace, the loop keeps decrementing the top frame, popping it when it runs out,
            // until a frame opened by a brace has been removed.
            NodeData nodeData = stack.Pop();
            currentNode = nodeData.node;

            bool checkNext = (nodeData.refType == LatexUtilities.Element.brace);

            while (!checkNext && stack.Count > 0)
            {
                nodeData = stack.Peek();
                nodeData.argsLeft--;

                if (nodeData.argsLeft <= 0)
                {
                    checkNext = (nodeData.refType == LatexUtilities.Element.brace);
                    nodeData = stack.Pop();
                    currentNode = nodeData.node;
                }
            }

            // The closed brace then counts as one argument of an entity frame beneath it. For
            // "\frac{a}{b}", the first "}" drops frac's argsLeft from 2 to 1 and the second drops
            // it to 0, which pops frac and returns the walk to the expression.
            if (checkNext && stack.Count > 0)
            {
                nodeData = stack.Peek();

                if (nodeData.refType == LatexUtilities.Element.entity)
                {
                    nodeData.argsLeft--;

                    if (nodeData.argsLeft <= 0)
                    {
                        nodeData = stack.Pop();
                        currentNode = nodeData.node;
                    }
                }
            }
        }

        // retrieves the number of args of a method. The key cannot start with the '\'
        private int findNumArgs(string key)
        {
            // Returns 2 for the fraction commands and 1 for roots (including keys starting with
            // "sqrt["), "_", "^" and the accents. It returns -1 for sum, int and lim, meaning one
            // argument plus limits, and 0 for everything else.
            int numArgs = 0;

            if (key == "frac" || key == "dfrac" || key == "tfrac" || key == "sfrac")
            {
                numArgs = 2;
            }
            else if (key == "sqrt" || key.StartsWith("sqrt[") 
                || key == "_" || key == "^"
                || key == "overline" || key == "vec" || key == "overarc" || key == @"widehat")
            {
                numArgs = 1;
            }
            else if (key == "sum" || key == "int" || key == "lim")
            {
                numArgs = -1;
            }

            return numArgs;
        }

        /// <summary>
        /// Text made only of whitespace is dropped. The name, text, open and hasLimits inputs
        /// become a name attribute, a text child, an open attribute and limits set to true.
        /// </summary>
        private void addItem(XmlDocument lml, string elementName, string name, string open, string text, bool hasLimits, bool addLevel)
        {
            // discard empty texts
            if (elementName == LatexUtilities.Element.text && text.Trim() == "")
            {
                return;
            }

            XmlNode node = lml.CreateElement(elementName);

            if (name != "")
            {
                XmlAttribute attname = lml.CreateAttribute("name");
                attname.Value = name;
                node.Attributes.SetNamedItem(attname);
            }

            if(text != "")
            { 
                XmlText txt = lml.CreateTextNode(text);
                node.AppendChild(txt);
            }

            if (open != "")
            {
                addAttribute(lml, node, "open", open);
            }

            if (hasLimits)
            {
                addAttribute(lml, node, "limits", "true");
            }

            // hand made limit: the new node accepts as son the last node with limits
            XmlNode lastchild = currentNode.LastChild;
            
            // When the current node's last child has limits set to true, a new "_" or "^" element
            // is nested inside that child instead of beside it.
            if (lastchild != null && lastchild.Attributes["limits"] != null && lastchild.Attributes["limits"].Value == "true")
            {                
                if (name == "_" || name == "^")
                {
                    lastchild.AppendChild(node);
                }
                else
                {
                    currentNode.AppendChild(node);
                }
            }
            else
            {
                currentNode.AppendChild(node);
            }

            // Containers (addLevel true) become currentNode, while leaves leave it unchanged. The
            // walk descends into node even when node was placed inside lastchild.
            currentNode = addLevel ? node : currentNode;
        }

        private void addAttribute(XmlDocument lml, XmlNode node, string name, string value)
        {
            if (node != null && name != "")
            {
                XmlAttribute attr = lml.CreateAttribute(name);
                attr.Value = value;
                node.Attributes.SetNamedItem(attr);
            }
        }        

        /// <summary>
        /// Reads one key starting at p and leaves p just after it. In entity mode only letters and
        /// the allowed index or symbol characters extend the key. In text mode any character that
        /// is not a separator or the stopper extends it, and text brackets do too. Characters
        /// between the index open and close characters go to keyIndex, and characters in
        /// allowedIndexChars are consumed without being kept.
        /// </summary>
        private string findKey(string text, ref int p, bool isEntity)
        {
            bool isIndex = false;
            int startpos = p;
            string key = "";
            bool findSep = false;
            bool isAnIndex = false;
            string keyIndex = "";
            string result;

            while (!findSep && p< text.Length)
            {
                string prev = text.Substring(p, 1);
                char currentchar = text[p]; // char required to match special symbols
                if (LatexUtilities.openIndexChar.Contains(prev))
                {
                    isAnIndex = true;
                    isIndex = true;
                }
                else if (LatexUtilities.closedIndexChar.Contains(prev))
                {
                    isAnIndex = false;                    
                }

                // thisCond is false on the stopper. In entity mode it is also false on any
                // character outside the allowed sets, unless the scan is inside an index.
                bool thisCond = (prev != LatexUtilities.entityStopper) && ((!isEntity || (isEntity && (char.IsLetter(currentchar) || LatexUtilities.allowedIndexChars.Contains(prev) || LatexUtilities.allowedEntitySymbolChars.Contains(prev)))) || isAnIndex);

                if (!isEntity)
                {
                    if(!thisCond && LatexUtilities.textBrackets.Contains(prev))
                    {
                        thisCond = true;
                    }
                }

                if (separatingChars.Contains(prev) || !thisCond)
                {
                    findSep = true;
                }
                else
                {
                    if (!LatexUtilities.allowedIndexChars.Contains(prev))
                    {
                        if (isAnIndex)
                        {
                            keyIndex += prev;
                        }
                        else if (!isAnIndex)
                        {
                            key += prev;
                        }
                    }                        

                    p++;
                }
            }

            // put out the stopper and skip it
            if (p < text.Length && text.Substring(p, 1) == LatexUtilities.entityStopper)
            {
                // The stopper is consumed here so the next token does not start on it.
                p++;
            }

            if(p == startpos)
            {
                // When nothing was read, one character is skipped so that Parse always makes
                // progress.
                p++;
            }

            result = key;

            // Once an index has been seen, the result is the key followed by the index, passed
            // through SymbolyzeSpecialCharacters and trimmed, and wrapped in the index open and
            // close characters.
            if (isIndex)
            {

                string index = LatexUtilities.SymbolyzeSpecialCharacters(keyIndex).Trim();
                
                result += LatexUtilities.openIndexChar + index + LatexUtilities.closedIndexChar;            
            }
                        
            return result;
        }
    }
    #endregion
}
