using System;
using System.Xml.Serialization;

namespace TIDA.Serialization.Xml
{
    // An XmlRoot that also names the namespace in which older files were written.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class XmlRootWithLegacyAttribute
        : XmlRootAttribute
    {
        private String legacyNamespace;

        public XmlRootWithLegacyAttribute(String elementName)
            : base(elementName)
        {
        }

        public String LegacyNamespace
        {
            get { return legacyNamespace; }
            set { legacyNamespace = value; }
        }
    }
}
