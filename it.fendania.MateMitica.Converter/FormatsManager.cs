/*
 * Keeps a duplicate-free registry of named text formats in insertion order and writes it out as
 * XML. Two parallel lists hold the names and the FormatData records at matching positions, so a
 * format's index is its position in both. addFormat only appends, which keeps earlier indexes
 * stable. Callers register formats first, for example through the two preset helpers, then call
 * addFormatsToNode to emit every record under one Formats element.
 */
using System.Collections.Generic;
using System.Xml;

namespace it.fendania.MateMitica.Converter
{
    /// <summary>
    /// A plain set of style values kept as strings and copied into XML as they are, with no parsing
    /// or validation.
    /// </summary>
    public class FormatData
    {
        public string FontSize = "";
        public string FontType = "";
        public string FontStyle = "";
        public string Underline = "";
        public string FontWeight = "";
        public string Brush = "";

    }
    public class FormatsManager
    {
        /// <summary>
        /// names[i] and formats[i] always describe the same format. Both lists grow together, and
        /// only in addFormat.
        /// </summary>
        private List<string> names;
        private List<FormatData> formats;

        public FormatsManager()
        {
            names = new List<string>();
            formats = new List<FormatData>();
        }

        /// <summary>
        /// When the name is already registered, returns the existing index and ignores the new
        /// values. For example, adding "numbers" twice returns 0 both times, and the first values
        /// stay.
        /// </summary>
        public int addFormat(string name,
            string fontSize, string fontType, string fontStyle, string underline, string fontWeight, string brush)
        {
            int formatPosition = names.IndexOf(name);

            if (formatPosition < 0)
            {
                FormatData data = new FormatData();
                data.FontSize = fontSize;
                data.FontType = fontType;
                data.FontStyle = fontStyle;
                data.Underline = underline;
                data.FontWeight = fontWeight;
                data.Brush = brush;

                names.Add(name);
                formats.Add(data);

                // The index of the new record, which is also its position in names.
                formatPosition = formats.Count - 1;
            }

            return formatPosition;
        }

        /// <summary>
        /// Returns -1 when the name is not registered.
        /// </summary>
        public int findFormatIndex(string name)
        {
            return names.IndexOf(name);
        }

        /// <summary>
        /// Returns the stored record itself, so changes to its fields show up in later XML output.
        /// Returns null for an unknown name.
        /// </summary>
        public FormatData findFormatData(string name)
        {
            int pos =  findFormatIndex(name);

            if(pos >= 0)
            {
                return formats[pos];
            }

            return null;
        }
        public void addFormatsToNode(XmlDocument xmlDoc,
            XmlNode textManagerNode)
        {
            // Does nothing when textManagerNode is null. With no formats registered, no Formats
            // element is added at all.
            if (textManagerNode != null)
            {
                XmlNode formatsNode = xmlDoc.CreateElement("Formats");

                for (int i = 0; i < formats.Count; i++)
                {
                    FormatData formatData = formats[i];

                    XmlNode formatNode = xmlDoc.CreateElement("TextFormat");

                    XmlNode fontSizeNode = xmlDoc.CreateElement("FontSize");
                    fontSizeNode.InnerText = formatData.FontSize;

                    XmlNode fontTypeNode = xmlDoc.CreateElement("FontType");
                    fontTypeNode.InnerText = formatData.FontType;

                    XmlNode fontStyleNode = xmlDoc.CreateElement("FontStyle");
                    fontStyleNode.InnerText = formatData.FontStyle;

                    XmlNode underlineNode = xmlDoc.CreateElement("Underline");
                    underlineNode.InnerText = formatData.Underline;

                    XmlNode fontWeightNode = xmlDoc.CreateElement("FontWeight");
                    fontWeightNode.InnerText = formatData.FontWeight;

                    XmlNode brushNode = xmlDoc.CreateElement("Brush");
                    brushNode.InnerText = formatData.Brush;

                    // Children are emitted in a fixed order: size, type, style, underline, weight,
                    // brush.
                    formatNode.AppendChild(fontSizeNode);
                    formatNode.AppendChild(fontTypeNode);
                    formatNode.AppendChild(fontStyleNode);
                    formatNode.AppendChild(underlineNode);
                    formatNode.AppendChild(fontWeightNode);
                    formatNode.AppendChild(brushNode);

                    // Appending formatsNode on every pass moves the same element to the end
                    // instead of copying it. One Formats element therefore ends up holding every
                    // TextFormat in registration order.
                    textManagerNode
                        .AppendChild(formatsNode)
                        .AppendChild(formatNode);

                }
            }
        }

        public int addBaseNumberSymbolFormat()
        {
            // The upright preset for digits and symbols. The letters preset below differs only in
            // using the Italic style.
            return addFormat("numbers", "40", "STIXGeneral", "Normal", "false", "Normal", "#FF000000");
        }
        public int addBaseLetterFormat()
        {
            return addFormat("letters", "40", "STIXGeneral", "Italic", "false", "Normal", "#FF000000");
        }

        public int findBaseNumberSymbolIndex()
        {
            return findFormatIndex("numbers");
        }
        public int findBaseLetterIndex()
        {
            return findFormatIndex("letters");
        }

    }

}
