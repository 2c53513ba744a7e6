/*
 * Deserializes an XML file into T with XmlSerializer. If opening or parsing fails, it writes the
 * exception to the console and returns default(T).
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Velnefen.IO
{
    public class File<T>
    {
        static public T CategoryImportXml(string name)
        {
            T result = default(T);
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(T));
                FileStream fs = new FileStream(name, FileMode.Open);
                // A DTD in the file raises an exception instead of being processed, which leads to
                // the default result; whitespace-only nodes are skipped.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
                using (XmlReader reader = XmlReader.Create(fs, settings))
                {
                    result = (T)xs.Deserialize(reader);
                }
                fs.Close();
            }
            catch (FileNotFoundException e)
            {
                Console.WriteLine(name + e.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            return result;
        }
    }
}
