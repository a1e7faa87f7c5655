/*
 * Checks that the exception helper picks the wire form by the calling thread's apartment. Off an
 * STA thread the exception becomes a FaultException<WCFFault>, and on one it becomes a
 * SoapException. In both cases UnwrapException must rebuild the original type and message.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using Alrero.Exceptions;
using Alrero.ServiceProxy.Exceptions;
using Xunit;
using Helper = Alrero.ServiceProxy.Exceptions.Helper;

namespace Alrero.TaldaVia.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// A new thread is used because SetApartmentState must be set before Start, and Join makes
        /// the captured result visible to the caller.
        /// </summary>
        internal static Exception OnThread(ApartmentState apartment, Func<Exception> wrap)
        {
            Exception wrapped = null;
            Thread thread = new Thread(() => wrapped = wrap());
            thread.SetApartmentState(apartment);
            thread.Start();
            thread.Join();
            return wrapped;
        }

        [Fact]
        public void OffAnStaThreadTheExceptionTravelsAsAWcfFault()
        {
            Exception wrapped = OnThread(ApartmentState.MTA, () => Helper.WrapException(new DataBaseException("table locked")));

            FaultException<WCFFault> fault = Assert.IsType<FaultException<WCFFault>>(wrapped);
            Assert.Equal("table locked", fault.Detail.Message);
            Assert.Equal("table locked", Assert.IsType<DataBaseException>(Helper.UnwrapException(fault)).Message);
        }

        [Fact]
        public void OnAnStaThreadTheExceptionTravelsAsASoapException()
        {
            Exception wrapped = OnThread(ApartmentState.STA, () => Helper.WrapException(new BusinessRuleException("not allowed")));

            SoapException soap = Assert.IsType<SoapException>(wrapped);
            Assert.Equal("not allowed", soap.Message);
            Assert.Equal("not allowed", Assert.IsType<BusinessRuleException>(Helper.UnwrapException(soap)).Message);

            // A SoapException whose detail is an empty element carries no exception, so
            // UnwrapException must hand back the same object.
            SoapException plain = new SoapException("Server was unable to process request.", SoapException.ServerFaultCode, "", new XmlDocument().CreateElement("detail"));
            Assert.Same(plain, Helper.UnwrapException(plain));
        }
    }
}
