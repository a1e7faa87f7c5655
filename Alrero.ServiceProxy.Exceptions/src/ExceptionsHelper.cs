using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;

namespace Alrero.Exceptions
{
    /// <summary>
    /// Carries an exception across a SOAP call: the exception is serialized into one CDATA section
    /// of the SOAP fault detail and rebuilt on the other side with its own type and message.
    /// </summary>
    public class Helper
    {
        protected Helper() { }

        public static Exception WrapException(Exception Inner)
        {
            return new SoapException(Inner.Message, SoapException.ServerFaultCode, string.Empty, SerializeToCDATA(Inner));
        }

        /// <summary>
        /// A SoapException whose detail holds no serialized exception is returned as it is.
        /// </summary>
        public static Exception UnwrapException(SoapException e)
        {
            Exception Inner = e.Detail == null ? null : DeserializeFromCDATA(e.Detail) as Exception;
            return Inner ?? e;
        }

        protected static XmlNode SerializeToCDATA(Exception e)
        {
            using (MemoryStream Stream = new MemoryStream())
            {
                new SoapFormatter().Serialize(Stream, e);
                XmlDocument d = new XmlDocument();
                XmlNode Detail = d.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
                Detail.AppendChild(d.CreateCDataSection(Encoding.UTF8.GetString(Stream.ToArray())));
                return Detail;
            }
        }

        protected static object DeserializeFromCDATA(XmlNode Detail)
        {
            XmlCDataSection Data = Detail.FirstChild as XmlCDataSection;
            if (Data == null)
                return null;

            using (MemoryStream Stream = new MemoryStream(Encoding.UTF8.GetBytes(Data.Value)))
                return new SoapFormatter().Deserialize(Stream);
        }
    }

    [Serializable]
    public class DataBaseException : Exception
    {
        public DataBaseException(string Message) : base(Message) { }

        protected DataBaseException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class BusinessRuleException : Exception
    {
        public BusinessRuleException(string Message) : base(Message) { }

        protected BusinessRuleException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }
}
