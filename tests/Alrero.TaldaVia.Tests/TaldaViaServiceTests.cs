/*
 * Exercises the web service end to end. Each test gets a fresh class instance whose constructor
 * restores the process configuration and logs in, and every call in the test then uses that
 * session. Error paths go through FaultMessage, which runs the call on an MTA thread, expects a
 * FaultException<WCFFault> and returns its detail message. Expected sequences are compared element
 * by element, so their order matters as much as their values.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Alrero.ServiceProxy.Exceptions;
using Alrero.TaldaVia.Entities;
using Xunit;

namespace Alrero.TaldaVia.Tests
{
    /// <summary>
    /// The web service as its site joins it: ITaldaViaObject creates the proxy, which
    /// reaches the backend stand-in over WCF (SmartChannelFactory2) as run.sh starts it.
    /// </summary>
    public class TaldaViaServiceTests
    {
        private readonly ServiceWEB.TaldaVia _service = new ServiceWEB.TaldaVia();
        private readonly SessionInformation _session;

        public TaldaViaServiceTests()
        {
            // Keep must run before the first service call so that appSettings and the WCF
            // configuration can still be read. Its flag makes later test instances skip the
            // reflection.
            MonoConfiguration.Keep();
            _session = _service.Login("flota", "secreto1", "127.0.0.1").Session;
        }

        /// <summary>
        /// The call runs as on an ASP.NET or WCF thread, which is not STA: the service then answers
        /// with a FaultException&lt;WCFFault&gt;.
        /// </summary>
        private static string FaultMessage(Action call)
        {
            // Record.Exception returns null when the call succeeds, so a call that does not fail
            // makes IsType fail instead of returning a message.
            Exception fault = HelperTests.OnThread(ApartmentState.MTA, () => Record.Exception(call));
            return Assert.IsType<FaultException<WCFFault>>(fault).Detail.Message;
        }

        [Fact]
        public void SignsInAndOut()
        {
            Assert.Equal("flota", _service.GetSfGuardUser(_session).Username);
            // A second login for the same user gets a new session id, so sessions belong to a
            // login rather than to a user.
            Assert.NotEqual(_session.SessionId, _service.Login("flota", "secreto1", "127.0.0.1").Session.SessionId);

            _service.Logout(_session);

            // After Logout, the old session is refused by a call that succeeded with it before.
            Assert.Equal("The session is unknown or has ended.", FaultMessage(() => _service.GetVehiculoTipos(_session)));
        }

        [Fact]
        public void RefusesAWrongPassword()
        {
            Assert.Equal("Unknown user name or wrong password.", FaultMessage(() => _service.Login("flota", "secreto2", "127.0.0.1")));
        }

        [Fact]
        public void AnswersVehiclesAndDevicesOfTheSessionClient()
        {
            Assert.Equal(new[] { "CAM-01", "FUR-02" }, _service.GetVehiculosByClienteLogin(_session).Select(v => v.Codigo));
            Assert.Equal(2, _service.GetVehiculoByVehiculoId(101, _session).VehiculoTipoId);
            // Id 200 comes back as null rather than as a fault.
            Assert.Null(_service.GetVehiculoByVehiculoId(200, _session));
            Assert.Equal(new[] { 1000, 1001 }, _service.GetEquipoVehiculos(_session).Select(e => e.EquipoVehiculoId));
            Assert.Equal(101, _service.GetEquipoVehiculoId(1001, _session).VehiculoId);
        }

        [Fact]
        public void AnswersAlerts()
        {
            // Alerts come one per row, so device 1001 appears twice, in this order.
            Assert.Equal(new[] { 1000, 1001, 1001 }, _service.GetAlertas(_session).Select(a => a.EquipoVehiculoId));
            Assert.Equal(new[] { "Exceso de velocidad", "Exceso de velocidad" }, _service.GetAlertasByAlarmaId(1, _session).Select(a => a.Mensaje));
        }

        [Fact]
        public void AnswersVehicleTypes()
        {
            Assert.Equal(new[] { "camion.png", "furgon.png" }, _service.GetVehiculoTipos(_session).Select(t => t.Icono));
        }

        [Fact]
        public void AnswersTheLastPositionOfEachDevice()
        {
            DateTime newest = new DateTime(2026, 12, 1, 11, 30, 0);
            Assert.Equal(new[] { newest, new DateTime(2026, 12, 1, 9, 15, 0) }, _service.GetUltimosPuntos(_session).Select(p => p.Fecha));
            Assert.Equal(-31.4201, _service.GetUltimoPunto(1001, _session).Latitud);
            Assert.Equal(newest, _service.GetUltimoPuntoByVehiculoCodigo("CAM-01", 10, _session).Fecha);
        }

        [Fact]
        public void AnswersChips()
        {
            Assert.Equal("600333444", _service.GetChip(6, _session).Numero);
            Assert.Equal(5, _service.GetChipByEquipoVehiculo(1000, _session).ChipId);
            Assert.Null(_service.GetChip(7, _session));
        }

        [Fact]
        public void ProxiesMadeOneAfterAnotherEachReachTheBackend()
        {
            // Two proxies are made and disposed in turn. Both logins must succeed, so disposing
            // one proxy must not stop the next one from reaching the backend.
            for (int i = 0; i < 2; i++)
                using (ProxyWS.TaldaVia proxy = new ProxyWS.TaldaVia())
                    Assert.NotNull(proxy.Login("otra", "secreto2", "127.0.0.1").Session.SessionId);
        }
    }
}
