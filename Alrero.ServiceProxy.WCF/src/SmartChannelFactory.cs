using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Policy;
using System.Xml;
using System.Transactions;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Configuration;
using System.Web.Services.Description;
using System.Security.Principal;

using Alrero.ServiceProxy.Configuration;

namespace Alrero.ServiceProxy.WCF
{
  /// <summary>
  /// Member order is the tie-break preference in CompareServiceEndpointByZone: NetPipe first,
  /// Unknown last. Reordering members changes which endpoint is chosen.
  /// </summary>
  public enum Scheme
  {
    NetPipe ,
    NetTcp ,
    Http ,
    Https ,
    Unknown
  }

  /// <summary>
  /// Like SmartChannelFactory2, but endpoints come from ServiceEndpointCollectionRepository, so
  /// only the first factory per address downloads the description.
  /// </summary>
  public class SmartChannelFactory<IServiceContract> : ChannelFactory<IServiceContract>, IEnlistmentNotification
  {
    #region //constructor methods  
    /// <summary>
    /// Initializes a new instance of the <see cref="SmartChannelFactory&lt;TChannel&gt;"/> class.
    /// </summary>
    public SmartChannelFactory() : base( typeof( IServiceContract ) )
    {
      ClientSection client = ConfigurationManager.GetSection( "wcfConfig/clientConfiguration" ) as ClientSection;
      // Keyed by the contract's full type name; a renamed interface needs a matching configuration
      // key.
      ServiceInfoElement serviceData = client.ServiceMetadataInfo[ typeof( IServiceContract ).FullName ];

      // check if service data exists
      if( serviceData == null )
        throw new Exception( string.Format( "Service info for {0} are not provided in configuration file." , typeof( IServiceContract ).FullName ) );

      // check if service uri is valid
      Uri u = null;
      if( Uri.TryCreate( serviceData.ServiceWsdlUri , UriKind.Absolute , out u ) )
        Initialize( u , client.BindingInfo );
      else
        throw new UriFormatException( serviceData.ServiceWsdlUri );

      // set impersonation level
      this.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SmartChannelFactory&lt;TChannel&gt;"/> class which is not savvy with service configuration.
    /// </summary>
    /// <param name="serviceMexAddress">Service meta data exchange uri.</param>
    public SmartChannelFactory( Uri serviceMexAddress ) : base( typeof( IServiceContract ) )
    {
      // Still reads wcfConfig/clientConfiguration for limits, so that section must exist.
      ClientSection client = ConfigurationManager.GetSection( "wcfConfig/clientConfiguration" ) as ClientSection;
      Initialize( serviceMexAddress , client.BindingInfo );

      // set impersonation level
      this.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
    }
    #endregion

    #region //private methods
    private void Initialize( System.Uri serviceMexAddress , BindingInfoElement BindingInfo )
    {
      if( !typeof( IServiceContract ).IsInterface )
        throw new ArgumentException( "The IServiceContract generic parameter must be a WCF contract (Interface)." );

      Uri address = serviceMexAddress.AbsoluteUri.EndsWith( "?wsdl" ) ? serviceMexAddress : new Uri( serviceMexAddress + "?wsdl" );

      // resolve endpoints
      ServiceEndpointCollection serviceEndpoints = ServiceEndpointCollectionRepository.Get( address );

      // choose best zone endpoint
      ServiceEndpoint serviceEndpoint = GetBestServiceEndpoint( serviceEndpoints );
      if( serviceEndpoint == null )
        throw new EndpointNotFoundException( string.Format( "No endpoint published at {0} is in an accepted security zone and scheme." , address ) );

      // When the collection is cached, the chosen endpoint belongs to it, so these settings change
      // the binding seen by later factories for the same address too.
      serviceEndpoint.Binding.ReceiveTimeout = BindingInfo.receiveTimeout;
      serviceEndpoint.Binding.SendTimeout = BindingInfo.sendTimeout;

      #region //normalize binding
      // Set by name because the binding type is known only after import. MaxBufferSize is set
      // only where the binding has it, as an int capped at Int32.MaxValue; any other missing
      // property skips the rest of this block.
      try
      {
        // find binding type
        Type bindingType = serviceEndpoint.Binding.GetType();

        // set MaxReceivedMessageSize
        bindingType.InvokeMember(
          "MaxReceivedMessageSize" ,
          System.Reflection.BindingFlags.SetProperty ,
          null ,
          serviceEndpoint.Binding ,
          new object[] { BindingInfo.maxReceivedMessageSize }
        );

        // set MaxBufferSize, where the binding has one
        if( bindingType.GetProperty( "MaxBufferSize" ) != null )
          bindingType.InvokeMember(
            "MaxBufferSize" ,
            System.Reflection.BindingFlags.SetProperty ,
            null ,
            serviceEndpoint.Binding ,
            new object[] { (int)Math.Min( BindingInfo.maxReceivedMessageSize , Int32.MaxValue ) }
          );

        // set MaxBufferPoolSize
        bindingType.InvokeMember(
          "MaxBufferPoolSize" ,
          System.Reflection.BindingFlags.SetProperty ,
          null ,
          serviceEndpoint.Binding ,
          new object[] { BindingInfo.maxBufferPoolSize }
        );

        // get ReaderQuotas
        XmlDictionaryReaderQuotas readerQuotas = (XmlDictionaryReaderQuotas)bindingType.InvokeMember( "ReaderQuotas" , System.Reflection.BindingFlags.GetProperty , null , serviceEndpoint.Binding , null );

        // set ReaderQuotas
        readerQuotas.MaxArrayLength = BindingInfo.maxArrayLength;
        readerQuotas.MaxBytesPerRead = BindingInfo.maxBytesPerRead;
        readerQuotas.MaxDepth = BindingInfo.maxDepth;
        readerQuotas.MaxNameTableCharCount = BindingInfo.maxNameTableCharCount;
        readerQuotas.MaxStringContentLength = BindingInfo.maxStringContentLength;
      }
      catch( Exception )
      {
        //kiss the exception goodbye
      }
      #endregion

      this.InitializeEndpoint( serviceEndpoint.Binding , serviceEndpoint.Address );
    }
    #endregion

    #region //public and virtual methods
    /// <summary>
    /// Keeps trusted-zone endpoints plus http or https Internet ones, then returns the best after
    /// sorting, or null when none qualify.
    /// </summary>
    protected virtual ServiceEndpoint GetBestServiceEndpoint( ServiceEndpointCollection serviceEndpoints )
    {
      List<ServiceEndpoint> ss = new List<ServiceEndpoint>();
      foreach( ServiceEndpoint se in serviceEndpoints )
      {
        Uri uri = se.Address.Uri;
        SecurityZone securityZone = Network.GetSecurityZone( uri );
        switch( securityZone )
        {
          case SecurityZone.MyComputer:
          case SecurityZone.Intranet:
          case SecurityZone.Trusted:
            ss.Add( se );
            break;
          case SecurityZone.Internet:
            // Filtrare doar endpoint-urile http sau https
            if( uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps )
              ss.Add( se );
            break;
          case SecurityZone.NoZone:
            break;
        }
      }
      // Zone decides first, then Scheme order; the sort is unstable, so equal endpoints come out
      // in no fixed order.
      ss.Sort( Network.CompareServiceEndpointByZone );
      return ss.Count > 0 ? ss[ 0 ] : null;
    }
    #endregion

    #region//IEnlistmentNotifications methods

    /// <summary>
    /// To accept a commit to the transaction on behalf of the transaction manager, the Enlistment.Done method must be called to inform the transaction manager that the enlistment object can be safely destroyed. 
    /// </summary>
    public void Commit( Enlistment enlistment )
    {
      enlistment.Done();
    }

    /// <summary>
    /// Enlistment objects can be located again outside the scope of the transaction before the transaction is forgotten by all interested and affected parties.
    /// </summary>
    public void InDoubt( Enlistment enlistment )
    {
      this.Rollback( enlistment );
    }

    /// <summary>
    /// Called by the transaction manager to find out if the durable enlisted objects are ready to commit, and, if so, to prepare to do so in a recoverable way such that the transaction can be committed even if there is subsequently a failure.
    /// </summary>
    public void Prepare( PreparingEnlistment preparingEnlistment )
    {
      // Rolls back when closing, closed or faulted; otherwise votes prepared. Every
      // CommunicationState value is covered.
      switch( this.State )
      {
        // Non-recoverable states
        case CommunicationState.Closed:
        case CommunicationState.Closing:
        case CommunicationState.Faulted:
          preparingEnlistment.ForceRollback( new CommunicationException( string.Format( "The {0} channel factory is not in a state that allows transaction enlistment ({1})." , typeof( IServiceContract ).FullName , this.State ) ) );
          break;
        // Potentially recoverable states
        case CommunicationState.Created:
        case CommunicationState.Opened:
        case CommunicationState.Opening:
          preparingEnlistment.Prepared();
          break;
      }
    }

    /// <summary>
    /// Instructs an enlisted object to forget about a transaction.
    /// </summary>
    public void Rollback( Enlistment enlistment )
    {
      enlistment.Done();
    }
    #endregion

    #region //Release Connection
    /// <summary>
    /// Rolls back the entire ambient transaction if it is still active when the factory closes.
    /// </summary>
    protected override void OnClosing()
    {
      if( System.Transactions.Transaction.Current != null && System.Transactions.Transaction.Current.TransactionInformation.Status == System.Transactions.TransactionStatus.Active )
        System.Transactions.Transaction.Current.Rollback();
      base.OnClosing();
    }
    #endregion
  }
}
