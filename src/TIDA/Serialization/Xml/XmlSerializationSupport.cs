/*
 * Writes T to XML files and reads them back with one XmlSerializer built per instance. The
 * constructor looks up T's XmlRootWithLegacyAttribute, which is null when T lacks it. Load hands
 * it to LegacyReader, which reports the legacy namespace as the root's Namespace so the serializer
 * accepts older files. Save has no such mapping.
 */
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
            using (LegacyReader reader = new LegacyReader(fileName, root))
                return (T)serializer.Deserialize(reader);
        }

        // Reads the elements of the legacy namespace as if they were in the current one.
        private class LegacyReader
            : XmlTextReader
        {
            private readonly String legacyNamespace;
            private readonly String currentNamespace;

            public LegacyReader(String fileName, XmlRootWithLegacyAttribute root)
                : base(fileName)
            {
                // Without the attribute or a legacy namespace, both fields stay null and
                // NamespaceURI passes every value through unchanged.
                if (null != root && null != root.LegacyNamespace)
                {
                    legacyNamespace = root.LegacyNamespace;
                    // Atomized through the reader's NameTable because serializer-generated readers
                    // compare names by reference; a null root Namespace maps legacy elements to
                    // the empty namespace.
                    currentNamespace = NameTable.Add(root.Namespace ?? String.Empty);
                }
            }

            public override String NamespaceURI
            {
                get
                {
                    String value = base.NamespaceURI;
                    // Compares by string content, so only elements and attributes in exactly the
                    // legacy URI are renamed.
                    return (null != legacyNamespace && value == legacyNamespace) ? currentNamespace : value;
                }
            }
        }
    }
}
