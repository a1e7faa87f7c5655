/*
 * Plain data types that the TaldaVia contract passes and the backend's data file holds, tied
 * together by id: a user's ClienteId selects vehicles, a vehicle's VehiculoId selects its devices
 * (EquipoVehiculo), and a device's EquipoVehiculoId selects its chip, positions and alerts.
 */
using System;
using System.Collections.Generic;

namespace Alrero.TaldaVia.Entities
{
    public class SessionInformation
    {
        public string SessionId { get; set; }
    }

    public class LoginResult
    {
        public SessionInformation Session { get; set; }
    }

    public class SFGuardUser
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public int ClienteId { get; set; }
    }

    public class Vehiculo
    {
        public int VehiculoId { get; set; }
        public string Codigo { get; set; }
        public int ClienteId { get; set; }
        public int VehiculoTipoId { get; set; }
    }

    public class VehiculoTipo
    {
        public int VehiculoTipoId { get; set; }
        public string Descripcion { get; set; }
        public string Icono { get; set; }
    }

    public class EquipoVehiculo
    {
        public int EquipoVehiculoId { get; set; }
        public int VehiculoId { get; set; }
    }

    public class Chip
    {
        public int ChipId { get; set; }
        public int EquipoVehiculoId { get; set; }
        public string Numero { get; set; }
    }

    /// <summary>
    /// Holds its vehicle's Codigo and ClienteId itself, so a point can be found by vehicle code
    /// without reading Vehiculo; one device may have several rows, told apart by Fecha.
    /// </summary>
    public class UltimoPunto
    {
        public int EquipoVehiculoId { get; set; }
        public string Codigo { get; set; }
        public int ClienteId { get; set; }
        public double Latitud { get; set; }
        public double Longitud { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class Alerta
    {
        public int AlarmaId { get; set; }
        public int EquipoVehiculoId { get; set; }
        public string Mensaje { get; set; }
        public DateTime Fecha { get; set; }
    }

    /// <summary>
    /// These list classes add no members; each only gives a List&lt;T&gt; a name of its own to use
    /// as a return or table type.
    /// </summary>
    public class Vehiculos : List<Vehiculo> { }

    public class VehiculoTipos : List<VehiculoTipo> { }

    public class EquipoVehiculos : List<EquipoVehiculo> { }

    public class UltimoPuntos : List<UltimoPunto> { }

    public class Alertas : List<Alerta> { }
}
