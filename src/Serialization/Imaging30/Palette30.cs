/*
 * XML-serializable palette holding a name and an array of colors, each wrapped in XmlColor so its
 * channels serialize as red, green and blue attributes. The sized constructor fills every entry
 * with black. The parameterless one leaves the array null for the serializer, so ColorCount
 * reports 0 until it is set. Indexing returns a reference into the wrapper's stored Color, so
 * writes through it change the palette.
 */
using System;
using Imaging.Model;
using TIDA.Serialization.Xml;
using System.Drawing;
using System.Xml.Serialization;

namespace Imaging.Serialization.Imaging30
{
    [Serializable()]
    [XmlType(AnonymousType = true)]
    [XmlRootWithLegacy("palette", Namespace = "http://vendor.example/imaging/palette/1.0/", LegacyNamespace = "http://legacy.example/ICE32.net/palette/1.0/", IsNullable=false)]
    public class Palette30
        : IPalette
    {
        [Serializable()]
        [XmlType(AnonymousType = true)]
        public class XmlColor
        {
            private Color color;

            public XmlColor()
            {
                color = Color.Black;
            }

            public XmlColor(ref Color color)
            {
                this.color = color;
            }

            [XmlAttribute("red")]
            public Byte Red
            {
                get { return color.R; }
                // Color.FromArgb with three channels yields full alpha, so each setter also makes
                // the color opaque.
                set { color = Color.FromArgb(value, color.G, color.B); }
            }

            [XmlAttribute("green")]
            public Byte Green
            {
                get { return color.G; }
                set { color = Color.FromArgb(color.R, value, color.B); }
            }

            [XmlAttribute("blue")]
            public Byte Blue
            {
                get { return color.B; }
                set { color = Color.FromArgb(color.R, color.G, value); }
            }

            public ref Color op_Implicit()
            {
                // Returns the field by reference, so the caller aliases this wrapper's color.
                return ref color;
            }
        }

        private static XmlSerializationSupport<Palette30> support;

        private XmlColor[] colors;
        private String name;

        public Palette30(String name, Int32 size)
        {
            this.colors = new XmlColor[size];

            for (Int32 i = 0; i < colors.Length; i++)
            {
                // Each entry gets a fresh black local, which the constructor copies into its
                // wrapper.
                Color clr = Color.Black;
                colors[i] = new XmlColor(ref clr);
            }

            this.name = name;
        }

        public Palette30()
        {

        }

        [XmlElement("name", Order = 0)]
        public virtual String Name
        {
            get { return name; }
            set { name = value; }
        }

        [XmlElement("color", Order = 1)]
        public virtual XmlColor[] Colors
        {
            get { return colors; }
            set { colors = value; }
        }

        public virtual Int32 ColorCount
        {
            get
            {
                return (colors == null) ? 0 : colors.Length;
            }
        }

        public virtual ref Color op_Subscript(Int32 index)
        {
            // An out-of-range index throws, and a null array or null entry fails with
            // NullReferenceException.
            return ref colors[index].op_Implicit();
        }

        public static XmlSerializationSupport<Palette30> Support
        {
            get
            {
                // Created on first access and then shared by all instances.
                if (null == support)
                    support = new XmlSerializationSupport<Palette30>();

                return support;
            }
        }
    }
}
