/*
 * Converts exceptions to and from forms that can cross a service boundary. On threads not in a
 * single-threaded apartment, each WrapException overload passes the exception to SerializeToCDATA
 * and puts the resulting XML, with the message, into a typed WCF fault. On STA threads it defers
 * to the base helper instead. UnwrapException reverses either form, and WCFFault is the data
 * contract the fault carries.
 */
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.Web.Services.Protocols;
using System.Xml;
using System.Runtime.Serialization;
using System.Threading;

using Alrero.Exceptions;

namespace Alrero.ServiceProxy.Exceptions
{
	public class Helper : Alrero.Exceptions.Helper
    {
        /// <summary>
        /// The new modifier hides the base overloads, so the static type at the call site picks the
        /// version; all four overloads share the same branch on the calling thread's apartment
        /// state.
        /// </summary>
        public static new Exception WrapException(DataBaseException Inner)
        {
            Exception Out;

            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                XmlNode SerializedException = SerializeToCDATA(Inner);
                // Only the inner XML of the returned node is kept; UnwrapFault later rebuilds a
                // wrapper element around it.
                Out = new FaultException<WCFFault>(new WCFFault(Inner.Message, SerializedException.InnerXml));
            }
            else
            {
                Out = Alrero.Exceptions.Helper.WrapException(Inner);
            }

			return Out;
		}

        public static new Exception WrapException(SqlException Inner)
        {
            Exception Out;

            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                XmlNode SerializedException = SerializeToCDATA(Inner);
                Out = new FaultException<WCFFault>(new WCFFault(Inner.Message, SerializedException.InnerXml));
            }
            else
            {
                Out = Alrero.Exceptions.Helper.WrapException(Inner);
            }

			return Out;
		}

        public static new Exception WrapException(Exception Inner)
        {
            Exception Out;

            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                XmlNode SerializedException = SerializeToCDATA(Inner);
                Out = new FaultException<WCFFault>(new WCFFault(Inner.Message, SerializedException.InnerXml));
            }
            else
            {
                Out = Alrero.Exceptions.Helper.WrapException(Inner);
            }

            return Out;
        }

        public static new Exception WrapException(BusinessRuleException Inner)
        {
            Exception Out;

            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                XmlNode SerializedException = SerializeToCDATA(Inner);
                Out = new FaultException<WCFFault>(new WCFFault(Inner.Message, SerializedException.InnerXml));
            }
            else
            {
                Out = Alrero.Exceptions.Helper.WrapException(Inner);
            }

            return Out;
        }

		public static new Exception UnwrapException (Exception e)
		{
            Exception Out = e;

            // Typed faults are rebuilt locally and SOAP exceptions go to the base helper; any
            // other exception is returned unchanged.
            if (e is FaultException<WCFFault>)
                Out = UnwrapFault((FaultException<WCFFault>) e);
            else if (e is SoapException)
                Out = Alrero.Exceptions.Helper.UnwrapException((SoapException)e);

			return Out;
		}

        protected static Exception UnwrapFault(FaultException<WCFFault> e)
        {
            XmlDocument d = new XmlDocument();
            // The wrapper reuses the SOAP detail element's name and namespace, and the stored XML
            // becomes its content before deserialization.
            XmlNode n = d.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
            n.InnerXml = e.Detail.SerializedInnerException;

            // The cast throws InvalidCastException if the deserialized object is not an Exception.
            return (Exception)DeserializeFromCDATA(n);
        }
    }

    /// <summary>
    /// DataMember sits on the private fields, so both values are serialized even though the
    /// properties are read-only; DataContractSerializer does not call a constructor, so none
    /// without parameters is needed.
    /// </summary>
    [DataContract]
    public class WCFFault
    {
        [DataMember]
        private string _Message;
        [DataMember]
        private string _SerializedInnerException;

        public WCFFault(string Message, string SerializedInnerException)
        {
            _Message = Message;
            _SerializedInnerException = SerializedInnerException;
        }

        public string Message
        {
            get { return _Message; }
        }

        public string SerializedInnerException
        {
            get { return _SerializedInnerException; }
        }
    }
}
