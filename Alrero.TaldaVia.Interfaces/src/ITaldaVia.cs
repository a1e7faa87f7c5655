/*
 * Declares the WCF service contract for the TaldaVia proxy, serialized with the XmlSerializer,
 * through which clients log in and read vehicles, equipment-vehicle links, alerts, vehicle types,
 * latest positions and chips. Every operation declares WCFFault as its fault contract, so service
 * errors reach callers as typed faults. Login takes plain credentials and a client IP address,
 * while every other operation takes a SessionInformation argument. The contract extends
 * IDisposable, so callers must dispose the proxy they obtain.
 */
using Alrero.TaldaVia.Entities;
using System;
using System.ServiceModel;
using Alrero.ServiceProxy.Exceptions;
using Alrero.ServiceProxy.WCF.Metadata;

namespace Alrero.TaldaVia.Interfaces
{
    /// <summary>
    /// Definicion del proxy server WCF
    /// </summary>
    [XmlSerializerFormat]
    [WsdlContractTimestamp]
    [ServiceContract(Name = "TaldaVia", ConfigurationName = "TaldaVia")]
    public interface ITaldaVia : IDisposable
    {
        #region SessionInformation

        /// <summary>
        /// The only operation without a SessionInformation argument; the user name, password and
        /// caller IP address travel as plain strings.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        LoginResult Login(string UserName, string Password, string IPAddress);

        /// <summary>
        /// Takes the session to end rather than credentials.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        void Logout(SessionInformation Session);
        #endregion

        #region Funcionalidades Mapa

        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        EquipoVehiculos GetEquipoVehiculos(SessionInformation Session);

        /// <summary>
        /// Returns a single EquipoVehiculo for one id, whereas GetEquipoVehiculos returns the
        /// collection type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        EquipoVehiculo GetEquipoVehiculoId(int equipovehiculoid, SessionInformation session);

        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        SFGuardUser GetSfGuardUser(SessionInformation Session);

        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        Vehiculo GetVehiculoByVehiculoId(int vehiculoId, SessionInformation session);

        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        Vehiculos GetVehiculosByClienteLogin(SessionInformation session);
        #endregion
        #region Mensajes
        /// <summary>
        /// Takes only the session, unlike GetAlertasByAlarmaId, which adds an AlarmaId filter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        Alertas GetAlertas(SessionInformation Session);
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        Alertas GetAlertasByAlarmaId(int AlarmaId, SessionInformation Session);
        #endregion
        #region Iconos
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        VehiculoTipos GetVehiculoTipos(SessionInformation Session);
        #endregion

        #region Tabla de Posiciones
        /// <summary>
        /// Obtiene una lista con un registro de cada equipo vehiculo con sus posiciones actualizadas
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        UltimoPuntos GetUltimosPuntos(SessionInformation Session);
        /// <summary>
        /// Obtiene una lista con un registro para un EquipoVehiculoID dado
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        UltimoPunto GetUltimoPunto(int EquipoVehiculoID, SessionInformation Session);

        /// <summary>
        /// Obtiene una lista con un registro con las posiciones de un codigo dado y clienteId
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        UltimoPunto GetUltimoPuntoByVehiculoCodigo(string Codigo, int clienteId, SessionInformation Session);

        #endregion
        #region Tabla Chip
        /// <summary>
        /// Looks up a single Chip by its own ChipID.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        Chip GetChip(int ChipID, SessionInformation Session);
        /// <summary>
        /// Looks up the Chip for an EquipoVehiculoID instead of a ChipID; both lookups return the
        /// same Chip type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFFault))]
        Chip GetChipByEquipoVehiculo(int EquipoVehiculoID, SessionInformation Session);
        #endregion
    }
}
