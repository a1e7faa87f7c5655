/*
 * Tests the ASMX route of the generic proxy factory inside a second AppDomain that has its own
 * configuration file, Asmx.config, so those settings stay apart from the test domain's. AsmxTests
 * builds that domain and an AsmxDomain in it for each test, calls it across the boundary, and
 * unloads the domain in Dispose. AsmxDomain does the work and returns only strings, which cross
 * the boundary by value.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Alrero.ServiceProxy.Configuration;
using Alrero.ServiceProxy.Generic;
using Alrero.TaldaVia.Entities;
using Alrero.TaldaVia.Interfaces;
using Xunit;

namespace Alrero.TaldaVia.Tests
{
    /// <summary>
    /// Runs in a second AppDomain whose configuration (Asmx.config) registers the backend's ASMX face
    /// through ServicesUriPrefix, and has no TaldaViaProxyAssembly.
    /// </summary>
    public class AsmxDomain : MarshalByRefObject
    {
        public AsmxDomain()
        {
            MonoConfiguration.Keep();
        }

        public string[] QueryBackend(string password)
        {
            using (GenericProxyFactory<ITaldaVia> factory = new GenericProxyFactory<ITaldaVia>())
            {
                // The test expects user flota to own devices 1000 and 1001, with 1001 on vehicle
                // 101; with a wrong password, Login throws instead.
                SessionInformation session = factory.ServiceProxy.Login("flota", password, "127.0.0.1").Session;
                return new[]
                {
                    string.Join(",", factory.ServiceProxy.GetEquipoVehiculos(session).Select(e => e.EquipoVehiculoId)),
                    factory.ServiceProxy.GetEquipoVehiculoId(1001, session).VehiculoId.ToString(),
                    factory.ServiceProxy.GetSfGuardUser(session).Username
                };
            }
        }

        public string[] Settings()
        {
            ClientSection client = (ClientSection)ConfigurationManager.GetSection("wcfConfig/clientConfiguration");
            return new[] { ConfigurationManager.AppSettings["ServicesUriPrefix"], client.ServiceMetadataInfo[typeof(ITaldaVia).FullName].ServiceWsdlUri };
        }

        public string GetObjectError()
        {
            // Only the message comes back, so the outer domain can compare it as a plain string.
            return Assert.ThrowsAny<Exception>(() => ITaldaViaObject.GetObject()).Message;
        }
    }

    public class AsmxTests : IDisposable
    {
        private readonly AppDomain _domain;
        private readonly AsmxDomain _asmx;

        public AsmxTests()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            _domain = AppDomain.CreateDomain("asmx", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "Asmx.config") });
            // Returns a proxy to the object in the other domain, which works because AsmxDomain
            // derives from MarshalByRefObject.
            _asmx = (AsmxDomain)_domain.CreateInstanceAndUnwrap(typeof(AsmxDomain).Assembly.FullName, typeof(AsmxDomain).FullName);
        }

        public void Dispose()
        {
            AppDomain.Unload(_domain);
        }

        [Fact]
        public void ReachesAnAsmxBackendThroughItsWsdl()
        {
            Assert.Equal(new[] { "1000,1001", "101", "flota" }, _asmx.QueryBackend("secreto1"));
            Assert.ThrowsAny<Exception>(() => _asmx.QueryBackend("secreto2"));
        }

        [Fact]
        public void JoinsTheServicesUriPrefixBeforeTheAddress()
        {
            string[] settings = _asmx.Settings();
            // The configured WSDL address must be the prefix followed by /TaldaVia.asmx.
            Assert.Equal(settings[0] + "/TaldaVia.asmx", settings[1]);
        }

        [Fact]
        public void GetObjectNeedsTheProxyAssemblySetting()
        {
            Assert.Equal("TaldaViaProxyAssembly Key not found in appSettings section", _asmx.GetObjectError());
        }
    }
}
