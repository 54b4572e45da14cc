/*
 * Holds the device configuration (RS-485 link, GSM timeouts, two SIM profiles, three analog
 * channels and one discrete channel) and moves it to and from XML. GeneralInfo writes flat
 * elements and nested blocks in one fixed sequence. Each nested settings class writes its own
 * child elements inside a wrapper element that GeneralInfo opens and closes. ReadXml walks the
 * same sequence with ReadElementString, which takes elements strictly in order and by name, so the
 * two methods must change together. Nested settings objects are created once with their owner and
 * filled in place on read.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.MksovTMRs.Configuration.Domain
{
    // ReSharper disable InconsistentNaming
    public class SimSettings : IXmlSerializable
    {
        public bool Use { get; set; }

        public string Apn { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the four elements in the order WriteXml writes them. The caller has already
        /// entered the wrapping Sim1Settings or Sim2Settings element and closes it afterwards.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // bool.Parse accepts the "True" or "False" text that bool.ToString writes, ignoring
            // case, and throws FormatException on anything else.
            Use = bool.Parse(reader.ReadElementString("Use"));
            Apn = reader.ReadElementString("Apn");
            Login = reader.ReadElementString("Login");
            Password = reader.ReadElementString("Password");
        }

        public void WriteXml(XmlWriter writer)
        {
            // A null Apn, Login or Password is written as an empty element and reads back as an
            // empty string, not as null.
            writer.WriteElementString("Use", Use.ToString());
            writer.WriteElementString("Apn", Apn);
            writer.WriteElementString("Login", Login);
            writer.WriteElementString("Password", Password);
        }
    }

    public class AnalogChannelSettings : IXmlSerializable
    {
        public bool Use { get; set; }

        public AnalogChannelMode Mode { get; set; }

        public bool UseInterpolation { get; set; }

        public bool UseInterpolationOrigin { get; set; }

        public ushort InterpolationMin { get; set; }

        public ushort InterpolationMax { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            Use = bool.Parse(reader.ReadElementString("Use"));
            // Mode is stored as its integer value, and the cast accepts any integer, including
            // values that AnalogChannelMode does not define.
            Mode = (AnalogChannelMode)int.Parse(reader.ReadElementString("Mode"));
            UseInterpolation = bool.Parse(reader.ReadElementString("UseInterpolation"));
            UseInterpolationOrigin = bool.Parse(reader.ReadElementString("UseInterpolationOrigin"));
            // Each of these must be between 0 and 65535, or ushort.Parse throws OverflowException.
            InterpolationMin = ushort.Parse(reader.ReadElementString("InterpolationMin"));
            InterpolationMax = ushort.Parse(reader.ReadElementString("InterpolationMax"));
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Use", Use.ToString());
            writer.WriteElementString("Mode", ((int)Mode).ToString());
            writer.WriteElementString("UseInterpolation", UseInterpolation.ToString());
            writer.WriteElementString("UseInterpolationOrigin", UseInterpolationOrigin.ToString());
            writer.WriteElementString("InterpolationMin", InterpolationMin.ToString());
            writer.WriteElementString("InterpolationMax", InterpolationMax.ToString());
        }
    }

    public class DiscreteChannelSettings : IXmlSerializable
    {
        public bool Use { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The caller enters and leaves the Discrete1 wrapper, so this reads only the Use
            // element inside it.
            Use = bool.Parse(reader.ReadElementString("Use"));
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Use", Use.ToString());
        }
    }

    /// <summary>
    /// Основная информация об устройстве.
    /// </summary>
    public class GeneralInfo : IXmlSerializable
    {
        /// <summary>
        /// These objects are created with the owner and are getter-only, so ReadXml fills these
        /// same instances instead of replacing them, and a reference passed elsewhere, such as to a
        /// SimSettingsViewModel, stays valid.
        /// </summary>
        public SimSettings Sim1Settings { get; } = new SimSettings();

        public SimSettings Sim2Settings { get; } = new SimSettings();

        /// <summary>
        /// Unlike the other nested settings, Analog1 has a private setter, but nothing in this
        /// class replaces it.
        /// </summary>
        public AnalogChannelSettings Analog1 { get; private set; } = new AnalogChannelSettings();

        public AnalogChannelSettings Analog2 { get; } = new AnalogChannelSettings();

        public AnalogChannelSettings Analog3 { get; } = new AnalogChannelSettings();

        public DiscreteChannelSettings Discrete1 { get; } = new DiscreteChannelSettings();

        /// <summary>
        /// This value is written near the start of the XML, apart from the other RS-485 values,
        /// which come last; the position matters because reading is sequential.
        /// </summary>
        public ushort Rs485Address { get; set; }

        public ushort Rs485BaudRate { get; set; }

        public ushort Rs485DataBits { get; set; }

        public ushort Rs485Parity { get; set; }

        public ushort Rs485StopBits { get; set; }

        public ushort Rs485RetryCount { get; set; }

        public ushort Rs485WaitRespMs { get; set; }

        public bool Rs485SendTimeoutError { get; set; }

        /// <summary>
        /// GsmMode is the one setting that ReadXml and WriteXml leave out, so it is not persisted
        /// in the XML.
        /// </summary>
        public GsmModes GsmMode { get; set; }

        public ushort MaxClientMsgWaitTimeSec { get; set; }

        public ushort MaxClientConnectWaitTimeMin { get; set; }

        public ushort SimRetryCount { get; set; }

        public ushort ServerPort { get; set; }

        /// <summary>
        /// This method is reserved and should not be used.
        /// When implementing the IXmlSerializable interface,
        /// you should return null (Nothing in Visual Basic) from this method,
        /// and instead, if specifying a custom schema is required,
        /// apply the <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute" /> to the class.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Xml.Schema.XmlSchema" /> that describes the XML representation of the object
        /// that is produced by the <see cref="M:System.Xml.Serialization.IXmlSerializable.WriteXml(System.Xml.XmlWriter)" /> method
        /// and consumed by the <see cref="M:System.Xml.Serialization.IXmlSerializable.ReadXml(System.Xml.XmlReader)" />method.
        /// </returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Generates an object from its XML representation.
        /// </summary>
        /// <param name="reader">The <see cref="T:System.Xml.XmlReader" /> stream from which the object is deserialized.</param>
        public void ReadXml(XmlReader reader)
        {
            // file_version must parse as an integer or reading fails, but the value is then
            // discarded, so any number is accepted.
            int.Parse(reader.ReadElementString("file_version"));
            // Each ReadElementString reads the named element's text and moves past it; a different
            // element name at this point throws XmlException.
            Rs485Address = ushort.Parse(reader.ReadElementString("Rs485Address"));
            ServerPort = ushort.Parse(reader.ReadElementString("ServerPort"));
            // ReadStartElement enters the wrapper so that SimSettings.ReadXml sees only its four
            // children, and ReadEndElement leaves it; skipping either call would misalign every
            // later read.
            reader.ReadStartElement("Sim1Settings");
            Sim1Settings.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("Sim2Settings");
            Sim2Settings.ReadXml(reader);
            reader.ReadEndElement();
            // Timeouts and retry counts are parsed as ushort, so negative values or values above
            // 65535 throw OverflowException.
            MaxClientMsgWaitTimeSec = ushort.Parse(reader.ReadElementString("MaxClientMsgWaitTimeSec"));
            MaxClientConnectWaitTimeMin = ushort.Parse(reader.ReadElementString("MaxClientConnectWaitTimeMin"));
            SimRetryCount = ushort.Parse(reader.ReadElementString("SimRetryCount"));
            reader.ReadStartElement("Analog1");
            Analog1.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("Analog2");
            Analog2.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("Analog3");
            Analog3.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("Discrete1");
            Discrete1.ReadXml(reader);
            reader.ReadEndElement();
            // The remaining RS-485 serial parameters are kept as plain ushort numbers, with no
            // mapping to serial-port enums in this class.
            Rs485BaudRate = ushort.Parse(reader.ReadElementString("Rs485BaudRate"));
            Rs485DataBits = ushort.Parse(reader.ReadElementString("Rs485DataBits"));
            Rs485Parity = ushort.Parse(reader.ReadElementString("Rs485Parity"));
            Rs485StopBits = ushort.Parse(reader.ReadElementString("Rs485StopBits"));
            Rs485RetryCount = ushort.Parse(reader.ReadElementString("Rs485RetryCount"));
            Rs485WaitRespMs = ushort.Parse(reader.ReadElementString("Rs485WaitRespMs"));
            // This is the last element read; Device.ReadXml closes the GeneralInfo wrapper after
            // this method returns.
            Rs485SendTimeoutError = bool.Parse(reader.ReadElementString("Rs485SendTimeoutError"));
        }

        /// <summary>
        /// Converts an object into its XML representation.
        /// </summary>
        /// <param name="writer">The <see cref="T:System.Xml.XmlWriter" /> stream to which the object is serialized.</param>
        public void WriteXml(XmlWriter writer)
        {
            // The version is fixed at 1 whatever the content is, and ReadXml only checks that it
            // is an integer.
            writer.WriteElementString("file_version", "1");
            writer.WriteElementString("Rs485Address", this.Rs485Address.ToString());
            writer.WriteElementString("ServerPort", this.ServerPort.ToString());
            // Each nested block gets its wrapper element here, and the settings classes write only
            // their children, never their own start and end tags.
            writer.WriteStartElement("Sim1Settings");
            Sim1Settings.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("Sim2Settings");
            Sim2Settings.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteElementString("MaxClientMsgWaitTimeSec", MaxClientMsgWaitTimeSec.ToString());
            writer.WriteElementString("MaxClientConnectWaitTimeMin", MaxClientConnectWaitTimeMin.ToString());
            writer.WriteElementString("SimRetryCount", SimRetryCount.ToString());
            writer.WriteStartElement("Analog1");
            Analog1.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("Analog2");
            Analog2.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("Analog3");
            Analog3.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("Discrete1");
            Discrete1.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteElementString("Rs485BaudRate", this.Rs485BaudRate.ToString());
            writer.WriteElementString("Rs485DataBits", this.Rs485DataBits.ToString());
            writer.WriteElementString("Rs485Parity", this.Rs485Parity.ToString());
            writer.WriteElementString("Rs485StopBits", this.Rs485StopBits.ToString());
            writer.WriteElementString("Rs485RetryCount", this.Rs485RetryCount.ToString());
            writer.WriteElementString("Rs485WaitRespMs", this.Rs485WaitRespMs.ToString());
            writer.WriteElementString("Rs485SendTimeoutError", this.Rs485SendTimeoutError.ToString());
        }
    }
}
