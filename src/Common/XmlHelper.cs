/*
 * Writes an object to an XML file and reads one back with XmlSerializer, turning any
 * SystemException into an ApplicationException that carries the original exception text.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace GALVAVO
{
    class XmlHelper
    {
        /// <summary>
        /// XML反序列化
        /// </summary>
        public static T DeserializeXML<T>(string path)
        {
            try
            {
                XmlSerializer mySerializer = new XmlSerializer(typeof(T));
                // FileMode.Open requires the file to exist, so a missing file ends as
                // ApplicationException.
                using (FileStream myFileStream = new FileStream(path, FileMode.Open))
                {
                    T result = (T)mySerializer.Deserialize(myFileStream);
                    myFileStream.Close();
                    return result;
                }
            }
            catch (SystemException ex)
            {
                throw new ApplicationException(ex.ToString());
            }
        }

        /// <summary>
        /// XML序列化
        /// </summary>
        public static void SerializeXML<T>(T obj, string path)
        {
            try
            {
                // The serializer uses the object's runtime type, so a derived instance is written
                // with its own members. A null obj fails here and is wrapped too.
                XmlSerializer mySerializer = new XmlSerializer(obj.GetType());
                // FileMode.Create overwrites an existing file.
                using (FileStream myFileStream = new FileStream(path, FileMode.Create))
                {
                    mySerializer.Serialize(myFileStream, obj);
                    myFileStream.Close();
                }
            }
            catch (SystemException ex)
            {
                throw new ApplicationException(ex.ToString());
            }
        }
    }
}
