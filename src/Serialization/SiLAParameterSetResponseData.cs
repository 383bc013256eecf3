/*
 * Describes XML parameter sets and response data for XmlSerializer. A ParameterSet element holds
 * repeated Parameter elements, each with name and parameterType attributes and one typed value
 * child whose element name decides the CLR type. ResponseData holds an ordered mix of AnyData,
 * Parameter and ParameterSet children. The enums supply the exact attribute and element spellings
 * the serializer reads and writes.
 */
using System;
using System.Xml.Serialization;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.Serialization
{
    #region Parameter Set

    /// <summary>
    /// IsNullable lets a null instance be written as a nil ParameterSet root element.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = true, ElementName = "ParameterSet")]
    public class SiLAParameterSet
    {
        /// <summary>
        /// Parameter elements sit directly under ParameterSet with no wrapping array element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Parameter", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public SiLAParameter[] Parameter
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One named parameter; Item holds its value and ItemElementName says which element carries it.
    /// </summary>
    [System.SerializableAttribute()]
    public class SiLAParameter
    {
        /// <summary>
        /// String and Duration both map to string, so the value's type cannot pick the element
        /// name; ItemElementName supplies it when writing and is set from the element found when
        /// reading.
        /// </summary>
        [XmlElement("Boolean", typeof(bool))]
        [XmlElement("Byte", typeof(sbyte))]
        [XmlElement("DateTime", typeof(DateTime))]
        [XmlElement("Duration", typeof(string), DataType = "duration")]
        [XmlElement("Float32", typeof(float))]
        [XmlElement("Float64", typeof(double))]
        [XmlElement("Int32", typeof(int))]
        [XmlElement("Int64", typeof(long))]
        [XmlElement("Short", typeof(short))]
        [XmlElement("String", typeof(string))]
        [XmlElement("unsignedByte", typeof(byte))]
        [XmlElement("unsignedInt", typeof(uint))]
        [XmlElement("unsignedLong", typeof(ulong))]
        [XmlElement("unsignedShort", typeof(ushort))]
        [XmlElement("xmlDocument", typeof(System.Xml.XmlDocument))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        /// <summary>
        /// Must agree with Item, e.g. Item = "PT5M" with ItemElementName = Duration writes
        /// &lt;Duration&gt;PT5M&lt;/Duration&gt;.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("parameterType")]
        public AllowedType ParameterType { get; set; }

        /// <summary>
        /// Under XmlSerializer's Specified convention, parameterType is written only when this is
        /// true, and it is set true when the attribute is read.
        /// </summary>
        [XmlIgnore]
        public bool ParameterTypeSpecified { get; set; }
    }

    /// <summary>
    /// Member names are the parameterType text verbatim, e.g. unsignedInt, so renaming one changes
    /// the XML that is written and accepted.
    /// </summary>
    public enum AllowedType
    {
        String,

        Boolean,

        DateTime,

        Float32,

        Float64,

        Byte,

        Short,

        Int32,

        Int64,

        unsignedByte,

        unsignedShort,

        unsignedInt,

        unsignedLong,

        Duration,

        xmlDocument,
    }

    /// <summary>
    /// Names must equal the element names declared on Item, which is how the serializer pairs each
    /// choice with its element.
    /// </summary>
    public enum ItemChoiceType
    {
        Boolean,

        Byte,

        DateTime,

        Duration,

        Float32,

        Float64,

        Int32,

        Int64,

        Short,

        String,

        unsignedByte,

        unsignedInt,

        unsignedLong,

        unsignedShort,

        xmlDocument,
    }

    #endregion

    #region Response Data

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute("ResponseData", Namespace = "", IsNullable = true)]
    public class SiLAResponseData
    {
        /// <summary>
        /// Each child's element name picks its CLR type, and the array keeps document order across
        /// the three kinds.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("AnyData", typeof(object), Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("Parameter", typeof(SiLAParameter), Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("ParameterSet", typeof(SiLAParameterSet), Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public object[] Items
        {
            get;
            set;
        }
    }
    #endregion
}
