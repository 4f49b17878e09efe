using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace TIDA.Serialization.Xml
{
    // Saves and loads T as XML; Load reads a file written in the root's Namespace
    // or in its LegacyNamespace.
    public class XmlSerializationSupport<T>
    {
        private readonly XmlRootWithLegacyAttribute root;
        private readonly XmlSerializer serializer;
        private XmlSerializer legacySerializer;

        public XmlSerializationSupport()
        {
            root = (XmlRootWithLegacyAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(XmlRootWithLegacyAttribute));
            serializer = new XmlSerializer(typeof(T));
        }

        public void Save(String fileName, T value)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
                serializer.Serialize(writer, value);
        }

        public T Load(String fileName)
        {
            using (XmlReader reader = XmlReader.Create(fileName))
            {
                reader.MoveToContent();
                if (null != root && null != root.LegacyNamespace && reader.NamespaceURI == root.LegacyNamespace)
                {
                    if (null == legacySerializer)
                    {
                        XmlRootAttribute legacyRoot = new XmlRootAttribute(root.ElementName);
                        legacyRoot.Namespace = root.LegacyNamespace;
                        legacyRoot.IsNullable = root.IsNullable;
                        legacySerializer = new XmlSerializer(typeof(T), null, new Type[0], legacyRoot, root.LegacyNamespace);
                    }

                    return (T)legacySerializer.Deserialize(reader);
                }

                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
