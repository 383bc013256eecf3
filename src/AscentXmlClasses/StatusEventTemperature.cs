/*
 * Empty XML-serializable class with no members, mapping no attributes or elements.
 */
using System.Xml.Serialization;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.AscentXmlClasses
{
    public class StatusEventTemperature
    {
    }
}
