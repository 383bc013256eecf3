/*
 * Maps a TemperatureEvent element whose value attribute is the temperature as a double and whose
 * Timestamp attribute is text converted to and from a DateTime.
 */
using System;
using System.Xml.Serialization;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.Serialization
{
    [XmlRoot("TemperatureEvent", Namespace = "", IsNullable = true)]
    public class TemperatureEvent
    {
        /// <summary>
        /// Kept out of the XML; it is written and read only through TimeStampString.
        /// </summary>
        [XmlIgnore]
        public DateTime TimeStamp { get; set; }

        [XmlAttribute(AttributeName = "value")]
        public double Temperature { get; set; }

        [XmlAttribute(AttributeName = "Timestamp")]
        public string TimeStampString
        {
            get { return InstrumentCmdParser.TimeStamp2String(this.TimeStamp); }
            set { this.TimeStamp = InstrumentCmdParser.TimeStampFromString(value); }
        }

    }
}
