/*
 * Exposes the TaldaVia operations both as an ASMX web service and as a WCF service, with every
 * public method passing its arguments unchanged to an ITaldaVia object obtained from
 * ITaldaViaObject.GetObject(). Each call gets its own object, uses it for a single operation and
 * disposes it in a using block, so this class keeps no state between calls. Failures from getting,
 * calling or disposing that object go through Helper.WrapException, and the exception it returns
 * is thrown to the caller instead of the original one.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Web.Services;
using Alrero.TaldaVia.Entities;
using Alrero.TaldaVia.Interfaces;
using Alrero.ServiceProxy.Exceptions;

namespace Alrero.TaldaVia.ServiceWEB
{
/// <summary>
/// WCF keeps one instance of this class for all requests and, with ConcurrencyMode.Multiple, lets
/// calls run on it at the same time; the class has no fields, and each method works only on its own
/// local object. The ASMX and WCF attributes use the same namespace string.
/// </summary>
[WebServiceBinding (ConformsTo = System.Web.Services.WsiProfiles.None, EmitConformanceClaims = false)]
[WebService (Namespace="http://Alrero.com/WebServices/")]

[ServiceBehavior (InstanceContextMode=InstanceContextMode.Single, ConcurrencyMode=ConcurrencyMode.Multiple, AutomaticSessionShutdown = true, Namespace="http://Alrero.com/WebServices/")]
public class TaldaVia : WebService , ITaldaVia
{
	#region Methods ITaldaVia
	
	/// <summary>
	/// Login is the only operation without a SessionInformation argument; it returns the
	/// LoginResult that the backing object produces for the credentials and IP address.
	/// ImpersonationOption.NotAllowed, repeated on every operation, keeps WCF from running the call
	/// under the caller's identity.
	/// </summary>
	[WebMethod (MessageName="Login")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public LoginResult Login(string UserName, string Password, string IPAddress)
    {
        try
        {
            // The using block disposes serv only after serv.Login has produced its return value;
            // an exception from Dispose also reaches the catch below.
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.Login(UserName, Password, IPAddress);
			}
        }
        catch (Exception exception)
        {
			// The exception object built by Helper.WrapException is what gets thrown, so callers
			// see that object and not the raw exception.
			throw Helper.WrapException(exception);
        }
	}
    
	/// <summary>
	/// Logout returns nothing, so the caller learns of a failure only through the wrapped
	/// exception.
	/// </summary>
	[WebMethod (MessageName="Logout")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public void Logout(SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				 serv.Logout(Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
    
	/// <summary>
	/// Session is handed on as received; this class does no check on it, so any check of the
	/// session happens in the object it calls.
	/// </summary>
	[WebMethod (MessageName="GetUltimoPunto")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public UltimoPunto GetUltimoPunto(int EquipoVehiculoID, SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetUltimoPunto(EquipoVehiculoID, Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}

	/// <summary>
	/// Finds the last point from the vehicle Codigo and clienteId instead of from an
	/// EquipoVehiculoID as GetUltimoPunto does.
	/// </summary>
	[WebMethod(MessageName = "GetUltimoPuntoByVehiculoCodigo")]
	[OperationBehavior(Impersonation = ImpersonationOption.NotAllowed)]
	public UltimoPunto GetUltimoPuntoByVehiculoCodigo(string Codigo, int clienteId, SessionInformation Session)
	{
		try
		{
			using (var serv = ITaldaViaObject.GetObject())
			{
				return serv.GetUltimoPuntoByVehiculoCodigo(Codigo, clienteId, Session);
			}
		}
		catch (Exception exception)
		{
			throw Helper.WrapException(exception);
		}
	}
    
	[WebMethod (MessageName="GetSfGuardUser")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public SFGuardUser GetSfGuardUser(SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetSfGuardUser(Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
    
	/// <summary>
	/// ASMX publishes this operation under the message name GetClienteEquipoVehiculos, not the
	/// method name, so changing MessageName changes what ASMX clients must call, while renaming the
	/// C# method does not.
	/// </summary>
	[WebMethod (MessageName="GetClienteEquipoVehiculos")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public EquipoVehiculos GetEquipoVehiculos(SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetEquipoVehiculos(Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
    
	[WebMethod (MessageName="GetAlertas")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public Alertas GetAlertas(SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetAlertas(Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
    
	/// <summary>
	/// Unlike GetAlertas, this narrows the alerts to the given AlarmaId before the backing object
	/// returns them.
	/// </summary>
	[WebMethod (MessageName="GetAlertasByAlarmaId")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public Alertas GetAlertasByAlarmaId(int AlarmaId, SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetAlertasByAlarmaId(AlarmaId, Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
    
	[WebMethod (MessageName="GetVehiculoByVehiculoId")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public Vehiculo GetVehiculoByVehiculoId(int VehiculoId, SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetVehiculoByVehiculoId(VehiculoId, Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
    
	/// <summary>
	/// Takes no client or vehicle id; which vehicles come back depends only on what the backing
	/// object does with Session.
	/// </summary>
	[WebMethod (MessageName="GetVehiculosByClienteLogin")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public Vehiculos GetVehiculosByClienteLogin(SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetVehiculosByClienteLogin(Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
    
	[WebMethod (MessageName="GetVehiculoTipos")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public VehiculoTipos GetVehiculoTipos(SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetVehiculoTipos(Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
    
	[WebMethod (MessageName="GetUltimosPuntos")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public UltimoPuntos GetUltimosPuntos(SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetUltimosPuntos(Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
    
	/// <summary>
	/// Returns the whole EquipoVehiculo record for the given ID, not an id.
	/// </summary>
	[WebMethod (MessageName="GetEquipoVehiculoId")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public EquipoVehiculo GetEquipoVehiculoId(int ID, SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetEquipoVehiculoId(ID, Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
	
	/// <summary>
	/// Gets a Chip by its own ChipID; GetChipByEquipoVehiculo below gets one through the
	/// EquipoVehiculoID instead.
	/// </summary>
	[WebMethod (MessageName="GetChip")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public Chip GetChip(int ChipID, SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetChip(ChipID, Session);
			}
        }
        catch (Exception exception)
        {
			throw Helper.WrapException(exception);
        }
	}
	
	[WebMethod (MessageName="GetChipByEquipoVehiculo")]
    [OperationBehavior (Impersonation=ImpersonationOption.NotAllowed)]
    public Chip GetChipByEquipoVehiculo(int EquipoVehiculoID, SessionInformation Session)
    {
        try
        {
            using (var serv = ITaldaViaObject.GetObject())
            {
				return serv.GetChipByEquipoVehiculo(EquipoVehiculoID, Session);
			}
        }
        catch (Exception exception)
        {
			// Every operation uses the same try, using and WrapException shape; an operation added
			// here without it would not dispose its object and would send raw exceptions to
			// callers.
			throw Helper.WrapException(exception);
        }
	}
    
	#endregion
}
}
