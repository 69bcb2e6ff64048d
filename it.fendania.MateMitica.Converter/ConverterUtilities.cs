/*
 * Static helpers for file input and output and for XML layout. ReadTextFile and WriteTextFile
 * print each operation to the console, and on an IOException they print it and rethrow it.
 * WriteMedFile stores an XML string as the only entry of a new zip archive. FormatXml re-indents
 * an XML string by loading it into an XmlDocument and writing it through an indenting writer into
 * memory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Xml;

namespace it.fendania.MateMitica.Converter
{
    public static class ConverterUtilities
    {
        /// <summary>
        /// Reads the whole file using StreamReader's default encoding detection. An IOException is
        /// printed and rethrown, so callers still see it, and the success line is printed only
        /// after a complete read.
        /// </summary>
        public static string ReadTextFile(string FileName)
        {
            string Results = "";
            try
            {
                StreamReader myreader = new StreamReader(FileName);
                Results = myreader.ReadToEnd();
                myreader.Close();
                myreader.Dispose();
            }
            catch (IOException Ex)
            {
                Console.WriteLine("Read File ERROR: " + Ex.ToString());
                throw;
            }
            Console.WriteLine("Read File: " + FileName);
            return Results;
        }

        public static void WriteTextFile(string FileName, string text)
        {
            try
            {
                // FileMode.Create truncates an existing file or creates a new one. The using
                // blocks flush and close the streams even when Write throws.
                using (FileStream streamTextFile = File.Open(FileName, FileMode.Create, FileAccess.Write))
                using (StreamWriter writerTxtFile = new StreamWriter(streamTextFile))
                {
                    writerTxtFile.Write(text);
                    writerTxtFile.Flush();
                }
            }
            catch (IOException Ex)
            {
                Console.WriteLine("Write File ERROR: " + Ex.ToString());
                throw;
            }
            Console.WriteLine("Write File:" + FileName);
        }

        public static void WriteMedFile(string FileName, string xmlString)
        {
            // The entry is named after the archive with its extension replaced, so "lesson.med"
            // gets an entry "lesson.xml". Any directory part of FileName is dropped from the entry
            // name, and FileMode.Create replaces an existing archive.
            string xmlFileName = Path.GetFileNameWithoutExtension(FileName) + ".xml";

            // Writing File
            using (FileStream zipToOpen = new FileStream(FileName, FileMode.Create))
            {
                using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
                {
                    ZipArchiveEntry xmlEntry = archive.CreateEntry(xmlFileName);

                    using (Stream writer = xmlEntry.Open())
                    {
                        // The writers are disposed inside the archive's using block. This pushes
                        // the text into the entry before the archive writes its directory when it
                        // is disposed.
                        using (StreamWriter textWriter = new StreamWriter(writer))
                        {
                            textWriter.Write(xmlString);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Invalid XML makes LoadXml throw before anything is returned.
        /// </summary>
        public static string FormatXml(string xml)
        {
            // Load the XmlDocument with the XML.
            MemoryStream memStm = new MemoryStream();

            XmlTextWriter textWriter = new XmlTextWriter(memStm, Encoding.Unicode);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            // Write the XML into a formatting XmlTextWriter
            textWriter.Formatting = Formatting.Indented;
            // WriteContentTo writes all of the document's top-level children, including any XML
            // declaration the input held.
            doc.WriteContentTo(textWriter);
            textWriter.Flush();

            // Have to rewind the MemoryStream in order to read its contents.
            memStm.Flush();
            // The writer leaves the position at the end of the stream, so without rewinding
            // ReadToEnd would return an empty string.
            memStm.Position = 0;

            // Read MemoryStream contents into a StreamReader.
            StreamReader sr = new StreamReader(memStm);

            // Extract the text from the StreamReader.
            string FormattedXML = sr.ReadToEnd();

            memStm.Close();
            textWriter.Close();

            return FormattedXML;
        }

    }
}
