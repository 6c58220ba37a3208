using System.Xml.Serialization;

namespace Parallax.Models
{
    /// <summary>
    /// The device template as Feature.ReadTemplate/ParseTemplate read it with XmlSerializer
    /// (the XML that the template blob unpacks to), for example:
    /// <code>
    /// &lt;Template Version="1"&gt;
    ///   &lt;Parameters&gt;
    ///     &lt;Scalar ID="" Name="features.power_level" Flags=""&gt;
    ///       &lt;MemoryInfo Address="C8" DataType="System.UInt32"&gt;&lt;BitMask StartBit="0"/&gt;&lt;/MemoryInfo&gt;
    ///       &lt;InterfaceValues Minimum="0" Maximum="1"/&gt;
    ///       &lt;Configuration&gt;&lt;AdjustmentIncrement Minor="1"/&gt;&lt;ValidValues Minimum="0" Maximum="7"/&gt;&lt;/Configuration&gt;
    ///     &lt;/Scalar&gt;
    ///     &lt;StringScalar ID="" Name="features.vin"&gt;&lt;MemoryInfo Address="200" DataType="System.String"/&gt;&lt;/StringScalar&gt;
    ///     &lt;Function Name="APP.level"&gt;&lt;AxisDescription Count="10"&gt;&lt;MemoryInfo Address="100"/&gt;&lt;/AxisDescription&gt;&lt;/Function&gt;
    ///   &lt;/Parameters&gt;
    /// &lt;/Template&gt;
    /// </code>
    /// Addresses are hexadecimal byte offsets; Scalar and StringScalar repeat, Function is single.
    /// BitMask, InterfaceValues, Configuration and Function are optional.
    /// </summary>
    [XmlRoot("Template")]
    public class Template
    {
        [XmlAttribute]
        public byte Version { get; set; }

        public TemplateParameters Parameters { get; set; }
    }

    public class TemplateParameters
    {
        [XmlElement("Scalar")]
        public TemplateParametersScalar[] Scalar { get; set; }

        [XmlElement("StringScalar")]
        public TemplateParametersStringScalar[] StringScalar { get; set; }

        public TemplateParametersFunction Function { get; set; }
    }

    public class TemplateParametersStringScalar
    {
        [XmlAttribute]
        public string ID { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        public TemplateMemoryInfo MemoryInfo { get; set; }
    }

    public class TemplateParametersScalar : TemplateParametersStringScalar
    {
        [XmlAttribute]
        public string Flags { get; set; }

        public TemplateValueRange InterfaceValues { get; set; }

        public TemplateParametersScalarConfiguration Configuration { get; set; }
    }

    public class TemplateMemoryInfo
    {
        [XmlAttribute]
        public string Address { get; set; }

        [XmlAttribute]
        public string DataType { get; set; }

        public TemplateMemoryInfoBitMask BitMask { get; set; }
    }

    public class TemplateMemoryInfoBitMask
    {
        [XmlAttribute]
        public int StartBit { get; set; }
    }

    /// <summary>
    /// Limits as the template writes them (decimal text).
    /// </summary>
    public class TemplateValueRange
    {
        [XmlAttribute]
        public string Minimum { get; set; }

        [XmlAttribute]
        public string Maximum { get; set; }
    }

    public class TemplateParametersScalarConfiguration
    {
        public TemplateParametersScalarConfigurationAdjustmentIncrement AdjustmentIncrement { get; set; }

        public TemplateValueRange ValidValues { get; set; }
    }

    public class TemplateParametersScalarConfigurationAdjustmentIncrement
    {
        [XmlAttribute]
        public double Minor { get; set; }
    }

    public class TemplateParametersFunction
    {
        [XmlAttribute]
        public string Name { get; set; }

        public TemplateParametersFunctionAxisDescription AxisDescription { get; set; }
    }

    public class TemplateParametersFunctionAxisDescription
    {
        [XmlAttribute]
        public int Count { get; set; }

        public TemplateMemoryInfo MemoryInfo { get; set; }
    }
}
