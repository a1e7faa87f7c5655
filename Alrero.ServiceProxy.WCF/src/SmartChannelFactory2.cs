/*
 * Builds a channel factory whose endpoint comes from service metadata fetched while it is
 * constructed. The address comes from the configuration entry for the contract type or from the
 * caller. Initialize downloads the metadata on every construction, picks an endpoint by security
 * zone and scheme, and applies configured timeouts and size limits before calling
 * InitializeEndpoint. The factory also answers transaction enlistment by voting on its
 * communication state, and it rolls back an active ambient transaction when it closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using System.Security.Policy;
using System.Xml;
using System.Net;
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
  /// IServiceContract is a generic type parameter. Initialize rejects any type argument that is not
  /// an interface.
  /// </summary>
  public class SmartChannelFactory2<IServiceContract> : ChannelFactory<IServiceContract>, IEnlistmentNotification
  {
    #region //constructor methods  
    /// <summary>
    /// The wcfConfig/clientConfiguration section must exist, and it must hold an entry keyed by the
    /// contract's full type name.
    /// </summary>
    public SmartChannelFactory2() : base( typeof( IServiceContract ) )
    {
      ClientSection client = ConfigurationManager.GetSection( "wcfConfig/clientConfiguration" ) as ClientSection;
      // The key is the namespace-qualified type name, so renaming or moving the interface requires
      // a matching configuration change.
      ServiceInfoElement serviceData = client.ServiceMetadataInfo[ typeof( IServiceContract ).FullName ];

      // check if service data exists
      if( serviceData == null )
        throw new Exception( string.Format( "Service info for {0} are not provided in configuration file." , typeof( IServiceContract ).FullName ) );

      // check if service uri is valid
      Uri u = null;
      // A relative or malformed value throws UriFormatException with the raw text as its message.
      if( Uri.TryCreate( serviceData.ServiceWsdlUri , UriKind.Absolute , out u ) )
        Initialize( u , client.BindingInfo );
      else
        throw new UriFormatException( serviceData.ServiceWsdlUri );

      // set impersonation level
      this.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
    }

    /// <summary>
    /// This skips the per-contract lookup but still reads the same section for BindingInfo, so the
    /// section is still required.
    /// </summary>
    public SmartChannelFactory2( Uri serviceMexAddress ) : base( typeof( IServiceContract ) )
    {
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

      // An address without the "?wsdl" suffix gets it appended. An address that already ends with
      // it is used unchanged.
      Uri address = serviceMexAddress.AbsoluteUri.EndsWith( "?wsdl" ) ? serviceMexAddress : new Uri( serviceMexAddress + "?wsdl" );

      // resolve endpoints
      ServiceEndpointCollection serviceEndpoints = SmartChannelFactory2<IServiceContract>.Resolve(address);


      // choose best zone endpoint
      ServiceEndpoint serviceEndpoint = GetBestServiceEndpoint( serviceEndpoints );
      // Null means no endpoint passed the zone filter, and an empty collection from Resolve also
      // ends here.
      if( serviceEndpoint == null )
        throw new EndpointNotFoundException( string.Format( "No endpoint published at {0} is in an accepted security zone and scheme." , address ) );

      // The timeouts are set outside the try block below, so they apply even when the reflective
      // settings stop partway.
      serviceEndpoint.Binding.ReceiveTimeout = BindingInfo.receiveTimeout;
      serviceEndpoint.Binding.SendTimeout = BindingInfo.sendTimeout;

      #region //normalize binding
      // Limits are set by name through reflection because the concrete binding type is known only
      // after import. MaxBufferSize is set only where the binding has it, and as an int it takes
      // the configured size up to Int32.MaxValue. Any other property the binding lacks throws,
      // and every setting after it in this block is skipped.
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

      // The factory's endpoint is created only here, after every binding setting above is in
      // place.
      this.InitializeEndpoint( serviceEndpoint.Binding , serviceEndpoint.Address );
    }
    #endregion

    #region //public and virtual methods
    /// <summary>
    /// Endpoints in MyComputer, Intranet or Trusted are kept for any scheme, Internet endpoints
    /// only for http or https, and the rest are dropped. The survivors are sorted, and the first
    /// one wins. Subclasses may override this choice.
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
          // For example, a net.tcp endpoint in the Internet zone is dropped here.
          case SecurityZone.Internet:
            // Filtrare doar endpoint-urile http sau https
            if( uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps )
              ss.Add( se );
            break;
          // Untrusted has no case, so it falls through and is dropped as well.
          case SecurityZone.NoZone:
            break;
        }
      }
      // List.Sort is not stable, so endpoints tied on both zone and scheme come out in no set
      // order.
      ss.Sort( Network.CompareServiceEndpointByZone );
      return ss.Count > 0 ? ss[ 0 ] : null;
    }
    #endregion

    /// <summary>
    /// Resolve endpoints using service meta uri
    /// </summary>
    /// <param name="serviceMexAddress">service meta uri</param>
    internal static ServiceEndpointCollection Resolve( Uri serviceMexAddress )
    {
      // Unlike the repository's Resolve, this version adds no timestamp importer and caches
      // nothing, so every factory downloads the metadata again.
      ServiceEndpointCollection ss = null;
      try
      {
        #region //obtain the collection of endpoints
        // request the mex endpoint
        WebRequest webRequest = WebRequest.Create( serviceMexAddress );
        webRequest.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
        // This probe only checks that the address answers. Its WebException derives from
        // InvalidOperationException, so the catch below also wraps an unreachable address.
        webRequest.GetResponse().Close();

        // The binding has no security and maximum size limits, so large metadata documents are not
        // rejected while downloading.
        WSHttpBinding httpBinding = new WSHttpBinding( SecurityMode.None );
        httpBinding.MaxReceivedMessageSize = Int32.MaxValue;
        httpBinding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
        httpBinding.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
        httpBinding.ReaderQuotas.MaxDepth = Int32.MaxValue;
        httpBinding.ReaderQuotas.MaxNameTableCharCount = Int32.MaxValue;
        httpBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
        MetadataExchangeClient metadataExchangeClient = new MetadataExchangeClient( httpBinding );
        // The HttpCredentials take effect because the requests below use HttpGet mode.
        metadataExchangeClient.HttpCredentials = CredentialCache.DefaultNetworkCredentials;

        MetadataSet metadataSet = metadataExchangeClient.GetMetadata( serviceMexAddress , MetadataExchangeClientMode.HttpGet );
        WsdlImporter wsdlImporter = new WsdlImporter( metadataSet );
        // No custom import extensions are registered, so the contracts carry no timestamp
        // behavior.
        Collection<ContractDescription> contracts = wsdlImporter.ImportAllContracts();

        // The resolver fetches the metadata again through the same client and returns endpoints
        // for the imported contracts.
        ss = MetadataResolver.Resolve( contracts , serviceMexAddress , MetadataExchangeClientMode.HttpGet , metadataExchangeClient );
        #endregion
      }
      catch( InvalidOperationException ex )
      {
        // meta endpoints are unreachable
        throw new CommunicationException( string.Format( "There is no Endpoint listening at {0}. Check that the service is running." , serviceMexAddress ) , ex );
      }

      // ss is assigned only on the success path. Every failure that is not an
      // InvalidOperationException propagates unchanged.
      return ss;
    }

    #region//IEnlistmentNotifications methods
    /// <summary>
    /// Done tells the transaction manager that this enlistment needs no further notifications.
    /// </summary>
    public void Commit( Enlistment enlistment )
    {
      enlistment.Done();
    }

    /// <summary>
    /// An in-doubt outcome is handled like a rollback, and both just report Done.
    /// </summary>
    public void InDoubt( Enlistment enlistment )
    {
      this.Rollback( enlistment );
    }

    /// <summary>
    /// The cases cover each CommunicationState. Closing, Closed and Faulted force a rollback with
    /// an exception naming the contract and the state, and the others vote Prepared.
    /// </summary>
    public void Prepare( PreparingEnlistment preparingEnlistment )
    {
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
    /// The factory keeps no transactional work, so there is nothing to undo.
    /// </summary>
    public void Rollback( Enlistment enlistment )
    {
      enlistment.Done();
    }
    #endregion

    /// <summary>
    /// The ambient transaction of the closing thread is rolled back only while it is Active, and
    /// then normal closing continues.
    /// </summary>
    protected override void OnClosing()
    {
      if( System.Transactions.Transaction.Current != null && System.Transactions.Transaction.Current.TransactionInformation.Status == System.Transactions.TransactionStatus.Active )
        System.Transactions.Transaction.Current.Rollback();
      base.OnClosing();
    }
  }
}
