/*
 * Exposes the ITaldaVia operations through a class that owns one GenericProxyFactory for its whole
 * lifetime. The constructor builds the factory. Each operation reads the factory's ServiceProxy
 * and calls the matching member, and Dispose releases the factory. Every forwarded call sits in
 * the same try/catch. Any exception, including one raised while reading ServiceProxy, goes through
 * Helper.UnwrapException, and the result is thrown in its place.
 */
using System;
using Alrero.TaldaVia.Entities;
using Alrero.TaldaVia.Interfaces;
using Alrero.ServiceProxy.Exceptions;
using Alrero.ServiceProxy.Generic;

namespace Alrero.TaldaVia.ProxyWS
{
    /// <summary>
    /// Implements the same ITaldaVia contract that the factory's proxy exposes. Each member hands
    /// its arguments unchanged to that proxy and adds only the exception handling below.
    /// </summary>
    public class TaldaVia : ITaldaVia, IDisposable
    {
        /// <summary>
        /// Set only by the constructor and released by Dispose. No member checks whether it has
        /// been disposed, so a call made after Dispose still goes through this same factory.
        /// </summary>
        private GenericProxyFactory<ITaldaVia> _Factory;

        public TaldaVia()
        {
            // Built outside any try/catch, so an exception thrown while creating the factory
            // reaches the caller directly, without passing through Helper.UnwrapException.
            _Factory = new GenericProxyFactory<ITaldaVia>();
        }

        public LoginResult Login(String UserName, String Password, String IPAddress)
        {
            try
            {
                // Reading ServiceProxy is inside the try as well, so a failure to obtain the proxy
                // is handled the same way as a failure of the call itself.
                return _Factory.ServiceProxy.Login(UserName, Password, IPAddress);
            }
            catch (Exception ex)
            {
                // The thrown object is whatever UnwrapException returns for ex, not ex rethrown
                // with throw;. The caller therefore sees that object's type and stack trace. If
                // the helper returned null, C# would raise a NullReferenceException here instead.
                throw Helper.UnwrapException(ex);
            }
        }

        public void Logout(SessionInformation Session)
        {
            try
            {
                // Logout returns nothing, so the only sign of failure the caller gets is the
                // exception thrown from the catch below.
                _Factory.ServiceProxy.Logout(Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public UltimoPunto GetUltimoPunto(Int32 EquipoVehiculoID, SessionInformation Session)
        {
            try
            {
                // The proxy's result is returned as is, with no null check, so a null from the
                // proxy reaches the caller as null.
                return _Factory.ServiceProxy.GetUltimoPunto(EquipoVehiculoID, Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public UltimoPunto GetUltimoPuntoByVehiculoCodigo(String Codigo, Int32 clienteId, SessionInformation Session)
        {
            try
            {
                // Codigo and clienteId are forwarded without any validation here. A null or empty
                // Codigo is passed on to the proxy unchanged.
                return _Factory.ServiceProxy.GetUltimoPuntoByVehiculoCodigo(Codigo, clienteId, Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public SFGuardUser GetSfGuardUser(SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetSfGuardUser(Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public EquipoVehiculos GetEquipoVehiculos(SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetEquipoVehiculos(Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public EquipoVehiculo GetEquipoVehiculoId(Int32 EquipoVehiculoid, SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetEquipoVehiculoId(EquipoVehiculoid, Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public Alertas GetAlertas(SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetAlertas(Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public Alertas GetAlertasByAlarmaId(Int32 AlarmaId, SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetAlertasByAlarmaId(AlarmaId, Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public Vehiculo GetVehiculoByVehiculoId(Int32 VehiculoId, SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetVehiculoByVehiculoId(VehiculoId, Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public Vehiculos GetVehiculosByClienteLogin(SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetVehiculosByClienteLogin(Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public VehiculoTipos GetVehiculoTipos(SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetVehiculoTipos(Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public UltimoPuntos GetUltimosPuntos(SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetUltimosPuntos(Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public Chip GetChip(Int32 ChipID, SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetChip(ChipID, Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public Chip GetChipByEquipoVehiculo(Int32 EquipoVehiculoID, SessionInformation Session)
        {
            try
            {
                return _Factory.ServiceProxy.GetChipByEquipoVehiculo(EquipoVehiculoID, Session);
            }
            catch (Exception ex)
            {
                throw Helper.UnwrapException(ex);
            }
        }

        public void Dispose()
        {
            // Only the factory is released. There is no disposed flag, so a second Dispose call
            // disposes the factory again, and its effect then depends on GenericProxyFactory.
            _Factory.Dispose();
        }
    }
}
