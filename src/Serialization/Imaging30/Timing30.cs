/*
 * XML-serializable timing table of sequences, each with an index attribute and an array of
 * exposures carrying index and timestamp attributes. The sized constructor builds sequenceCount
 * sequences numbered from 0, each with exposureCount exposure slots that start out null.
 * SetTimestamp fills a slot with a new Exposure, and GetTimestamp reads it back by array position.
 */
using System;
using Imaging.Model;
using TIDA.Serialization.Xml;
using System.Xml.Serialization;

namespace Imaging.Serialization.Imaging30
{
    [Serializable()]
    [XmlType(AnonymousType = true)]
    [XmlRootWithLegacy("timing", Namespace = "http://vendor.example/imaging/timing/1.0/", LegacyNamespace = "http://legacy.example/ICE32.net/timing/1.0/", IsNullable = false)]
    public class Timing30
        : ITiming
    {
        [Serializable()]
        [XmlType(AnonymousType = true)]
        public class Sequence
        {
            private Exposure[] exposures;
            private Int32 index;

            public Sequence(Int32 index, Int32 size)
            {
                this.index = index;
                // Slots hold no Exposure until SetTimestamp stores one.
                exposures = new Exposure[size];
            }

            /// <summary>
            /// Parameterless constructor for the XML serializer, which fills Index and Exposures;
            /// until then the exposures array stays null.
            /// </summary>
            public Sequence()
            {
                
            }

            [XmlAttribute("index")]
            public Int32 Index
            {
                get { return index; }
                set { index = value; }
            }

            [XmlElement("exposure")]
            public Exposure[] Exposures
            {
                get { return exposures; }
                set { exposures = value; }
            }
        }

        [Serializable()]
        [XmlType(AnonymousType = true)]
        public class Exposure
        {
            private Int32 index;
            private Int32 timestamp;

            public Exposure(Int32 index, Int32 timestamp)
            {
                this.index = index;
                this.timestamp = timestamp;
            }

            public Exposure()
            {
                
            }

            [XmlAttribute("index")]
            public Int32 Index
            {
                get { return index; }
                set { index = value; }
            }

            [XmlAttribute("timestamp")]
            public Int32 Timestamp
            {
                get { return timestamp; }
                set { timestamp = value; }
            }
        }

        private static XmlSerializationSupport<Timing30> support;

        private Sequence[] sequences;

        public Timing30(Int32 sequenceCount, Int32 exposureCount)
        {
            this.sequences = new Sequence[sequenceCount];

            // Sequence i receives index i, so array position and index attribute agree.
            for (Int32 i = 0; i < sequenceCount; i++)
                this.sequences[i] = new Sequence(i, exposureCount);
        }

        public Timing30()
        {

        }

        [XmlElement("sequence")]
        public Sequence[] Sequences
        {
            get { return sequences; }
            set { sequences = value; }
        }

        public virtual Int32 GetTimestamp(Int32 sequence, Int32 index)
        {
            // Looks up by array position, not by the index attributes. A slot never set throws
            // NullReferenceException, and positions out of range throw IndexOutOfRangeException.
            return sequences[sequence].Exposures[index].Timestamp;
        }  

        public virtual void SetTimestamp(Int32 sequence, Int32 index, Int32 timestamp)
        {
            // Stores a new Exposure whose index equals the slot; for example, SetTimestamp(1, 4,
            // 250) makes GetTimestamp(1, 4) return 250.
            sequences[sequence].Exposures[index] = new Exposure(index, timestamp);
        }  

        public static XmlSerializationSupport<Timing30> Support
        {
            get
            {
                // Created on first access and then shared by all instances.
                if (null == support)
                    support = new XmlSerializationSupport<Timing30>();

                return support;
            }
        }
    }
}
