using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Pmt.Common
{
    public static class Utility
    {
        /// <summary>
        /// Reads an XML reply into T. A body that doesn't parse leaves as a SerializationException.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            try
            {
                using (var reader = new StringReader(xml))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (InvalidOperationException ex)
            {
                throw new SerializationException(ex.Message, ex);
            }
        }
    }
}
