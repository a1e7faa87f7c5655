// Stand-in for the TaldaVia backend server: the ITaldaVia component that answers from the tables
// in the XML file named by the TaldaViaBackendData setting (relative to the application's folder).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Alrero.Exceptions;
using Alrero.TaldaVia.Entities;
using Alrero.TaldaVia.Interfaces;
using Helper = Alrero.ServiceProxy.Exceptions.Helper;

namespace TaldaViaBackend
{
    /// <summary>
    /// A new object serves each call, so the tables and the open sessions are held process-wide.
    /// Every call but Login answers from the rows of the session user's client.
    /// </summary>
    public class TaldaVia : ITaldaVia
    {
        private static readonly Dictionary<string, SFGuardUser> _sessions = new Dictionary<string, SFGuardUser>();
        private static Tables _tables;

        private static Tables Data
        {
            get { lock (_sessions) return _tables ?? (_tables = Tables.Load()); }
        }

        public LoginResult Login(string UserName, string Password, string IPAddress)
        {
            Usuario row = Data.Usuarios.FirstOrDefault(u => !string.IsNullOrEmpty(UserName) && u.User.Username == UserName && u.Password == Password);
            if (row == null)
                throw Helper.WrapException(new BusinessRuleException("Unknown user name or wrong password."));

            SessionInformation session = new SessionInformation { SessionId = Guid.NewGuid().ToString() };
            lock (_sessions)
                _sessions.Add(session.SessionId, row.User);
            return new LoginResult { Session = session };
        }

        public void Logout(SessionInformation Session)
        {
            SessionUser(Session);
            lock (_sessions)
                _sessions.Remove(Session.SessionId);
        }

        private static SFGuardUser SessionUser(SessionInformation Session)
        {
            SFGuardUser user = null;
            lock (_sessions)
                if (Session != null && Session.SessionId != null)
                    _sessions.TryGetValue(Session.SessionId, out user);
            if (user == null)
                throw Helper.WrapException(new BusinessRuleException("The session is unknown or has ended."));
            return user;
        }

        private static IEnumerable<Vehiculo> ClientVehicles(SessionInformation Session)
        {
            int clienteId = SessionUser(Session).ClienteId;
            return Data.Vehiculos.Where(v => v.ClienteId == clienteId).ToList();
        }

        private static IEnumerable<EquipoVehiculo> ClientDevices(SessionInformation Session)
        {
            List<int> vehicles = ClientVehicles(Session).Select(v => v.VehiculoId).ToList();
            return Data.EquipoVehiculos.Where(e => vehicles.Contains(e.VehiculoId)).ToList();
        }

        private static List<int> ClientDeviceIds(SessionInformation Session)
        {
            return ClientDevices(Session).Select(e => e.EquipoVehiculoId).ToList();
        }

        private static IEnumerable<Chip> ClientChips(SessionInformation Session)
        {
            List<int> devices = ClientDeviceIds(Session);
            return Data.Chips.Where(c => devices.Contains(c.EquipoVehiculoId));
        }

        private static T ToList<T, TItem>(IEnumerable<TItem> items) where T : List<TItem>, new()
        {
            T list = new T();
            list.AddRange(items);
            return list;
        }

        public EquipoVehiculos GetEquipoVehiculos(SessionInformation Session)
        {
            return ToList<EquipoVehiculos, EquipoVehiculo>(ClientDevices(Session));
        }

        public EquipoVehiculo GetEquipoVehiculoId(int equipovehiculoid, SessionInformation session)
        {
            return ClientDevices(session).FirstOrDefault(e => e.EquipoVehiculoId == equipovehiculoid);
        }

        public SFGuardUser GetSfGuardUser(SessionInformation Session)
        {
            return SessionUser(Session);
        }

        public Vehiculo GetVehiculoByVehiculoId(int vehiculoId, SessionInformation session)
        {
            return ClientVehicles(session).FirstOrDefault(v => v.VehiculoId == vehiculoId);
        }

        public Vehiculos GetVehiculosByClienteLogin(SessionInformation session)
        {
            return ToList<Vehiculos, Vehiculo>(ClientVehicles(session));
        }

        public Alertas GetAlertas(SessionInformation Session)
        {
            List<int> devices = ClientDeviceIds(Session);
            return ToList<Alertas, Alerta>(Data.Alertas.Where(a => devices.Contains(a.EquipoVehiculoId)));
        }

        public Alertas GetAlertasByAlarmaId(int AlarmaId, SessionInformation Session)
        {
            return ToList<Alertas, Alerta>(GetAlertas(Session).Where(a => a.AlarmaId == AlarmaId));
        }

        public VehiculoTipos GetVehiculoTipos(SessionInformation Session)
        {
            SessionUser(Session);
            return Data.VehiculoTipos;
        }

        /// <summary>
        /// The newest position of each of the client's devices.
        /// </summary>
        public UltimoPuntos GetUltimosPuntos(SessionInformation Session)
        {
            List<int> devices = ClientDeviceIds(Session);
            return ToList<UltimoPuntos, UltimoPunto>(Data.UltimoPuntos.Where(p => devices.Contains(p.EquipoVehiculoId))
                .GroupBy(p => p.EquipoVehiculoId).Select(g => g.OrderByDescending(p => p.Fecha).First()));
        }

        public UltimoPunto GetUltimoPunto(int EquipoVehiculoID, SessionInformation Session)
        {
            return GetUltimosPuntos(Session).FirstOrDefault(p => p.EquipoVehiculoId == EquipoVehiculoID);
        }

        public UltimoPunto GetUltimoPuntoByVehiculoCodigo(string Codigo, int clienteId, SessionInformation Session)
        {
            return GetUltimosPuntos(Session).FirstOrDefault(p => p.Codigo == Codigo && p.ClienteId == clienteId);
        }

        public Chip GetChip(int ChipID, SessionInformation Session)
        {
            return ClientChips(Session).FirstOrDefault(c => c.ChipId == ChipID);
        }

        public Chip GetChipByEquipoVehiculo(int EquipoVehiculoID, SessionInformation Session)
        {
            return ClientChips(Session).FirstOrDefault(c => c.EquipoVehiculoId == EquipoVehiculoID);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The stand-in's tables, as its XML data file holds them.
    /// </summary>
    [XmlRoot("TaldaVia")]
    public class Tables
    {
        [XmlElement("Usuario")]
        public List<Usuario> Usuarios { get; set; }
        public Vehiculos Vehiculos { get; set; }
        public VehiculoTipos VehiculoTipos { get; set; }
        public EquipoVehiculos EquipoVehiculos { get; set; }
        public List<Chip> Chips { get; set; }
        public UltimoPuntos UltimoPuntos { get; set; }
        public Alertas Alertas { get; set; }

        internal static Tables Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["TaldaViaBackendData"]);
            using (Stream stream = File.OpenRead(path))
                return (Tables)new XmlSerializer(typeof(Tables)).Deserialize(stream);
        }
    }

    /// <summary>
    /// A user row: the password stays here, never in SFGuardUser.
    /// </summary>
    public class Usuario
    {
        [XmlAttribute]
        public string Password { get; set; }
        public SFGuardUser User { get; set; }
    }
}
