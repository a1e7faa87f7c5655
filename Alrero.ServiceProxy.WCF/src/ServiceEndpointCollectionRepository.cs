using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

using Alrero.ServiceProxy.WCF.Metadata;

namespace Alrero.ServiceProxy.WCF
{
  /// <summary>
  /// Process-wide cache of resolved endpoints keyed by description address and shared by every
  /// SmartChannelFactory; all reads and writes go through _lock.
  /// </summary>
  internal static class ServiceEndpointCollectionRepository
  {
    private static int _sleepTime = 10000;
    private static Dictionary<Uri, ServiceEndpointsRepositoryItem> _repository = new Dictionary<Uri , ServiceEndpointsRepositoryItem>();

    private static BackgroundWorker _backgroundWorker;
    private static readonly object _lock = new object();

    #region //constructor method
    static ServiceEndpointCollectionRepository()
    {
      _backgroundWorker = new BackgroundWorker();
      _backgroundWorker.DoWork += new DoWorkEventHandler( RepositoryItemsInvalidation );
      _backgroundWorker.RunWorkerAsync();
    } 
    #endregion

    private static void RepositoryItemsInvalidation(object sender, DoWorkEventArgs e)
    {
    }

    /// <summary>
    /// Resolution runs inside the lock, so callers for any address wait while one description
    /// downloads. An entry is stored only when the first endpoint's contract carries a timestamp;
    /// otherwise the resolved endpoints are returned without being stored.
    /// </summary>
    internal static ServiceEndpointCollection Get(Uri serviceMexAddress)
    {
      lock( _lock )
      {
        // Callers normalize to the "?wsdl" form first, so each service maps to one key.
        if( !_repository.ContainsKey( serviceMexAddress ) )
        {
          ServiceEndpointCollection ss = Resolve(serviceMexAddress);
          // The Count check keeps an empty result from being indexed.
          if( ss.Count > 0 && ss[ 0 ].Contract.Behaviors.Contains( typeof( WsdlContractTimestampAttribute ) ) )
          {
            DateTime tstamp = ( (WsdlContractTimestampAttribute)ss[ 0 ].Contract.Behaviors[ typeof( WsdlContractTimestampAttribute ) ] ).TimeStamp;
            _repository.Add( serviceMexAddress , new ServiceEndpointsRepositoryItem( tstamp , ss ) );
          }
          else
            return ss;
        }

        return _repository[ serviceMexAddress ].ServiceEndpoints;
      }
    }

    /// <summary>
    /// *** Does not work at this time because ImportContract method of custom wsdl importers is not called by Metadataresolver.Resolve() ***
    /// </summary>
    [Obsolete( "This method does not work at the moment because ImportContract method of custom wsdl importers is not called by Metadataresolver.Resolve()" )]
    internal static ServiceEndpointCollection Resolve( Type serviceContract , Uri serviceMexAddress )
    {
      ServiceEndpointCollection ss = null;
      try
      {
        // request the mex endpoint
        WebRequest.Create( serviceMexAddress ).GetResponse().Close();

        ss = MetadataResolver.Resolve( serviceContract , serviceMexAddress , MetadataExchangeClientMode.HttpGet );
      }
      catch( InvalidOperationException )
      {
        // meta endpoints are unreachable
        throw new CommunicationException(string.Format("There is no Endpoint listening at {0}. Check that the service is running."
          , serviceMexAddress));
      }

      return ss;
    }

    /// <summary>
    /// Unlike SmartChannelFactory2.Resolve, only MaxReceivedMessageSize is raised here; the reader
    /// quotas keep their defaults.
    /// </summary>
    internal static ServiceEndpointCollection Resolve( Uri serviceMexAddress )
    {
      ServiceEndpointCollection ss = null;
      try
      {
        // request the mex endpoint
        WebRequest webRequest = WebRequest.Create( serviceMexAddress );
        webRequest.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
        webRequest.GetResponse().Close();

        WSHttpBinding httpBinding = new WSHttpBinding( SecurityMode.None );
        httpBinding.MaxReceivedMessageSize = Int32.MaxValue;
        MetadataExchangeClient metadataExchangeClient = new MetadataExchangeClient( httpBinding );
        metadataExchangeClient.HttpCredentials = CredentialCache.DefaultNetworkCredentials;

        // resolve
        MetadataSet metadataSet = metadataExchangeClient.GetMetadata( serviceMexAddress , MetadataExchangeClientMode.HttpGet );
        WsdlImporter wsdlImporter = new WsdlImporter( metadataSet );
        // The importer must be registered before ImportAllContracts, or the contracts come back
        // without the timestamp behavior that Get needs.
        wsdlImporter.WsdlImportExtensions.Add( new WsdlContractTimestampImporter() );
        System.Collections.ObjectModel.Collection<ContractDescription> contracts = wsdlImporter.ImportAllContracts();
        ss = MetadataResolver.Resolve( contracts , serviceMexAddress , MetadataExchangeClientMode.HttpGet , metadataExchangeClient );
      }
      catch( InvalidOperationException ex )
      {
        // meta endpoints are unreachable
        throw new CommunicationException(string.Format("There is no Endpoint listening at {0}. Check that the service is running."
          , serviceMexAddress), ex);
      }
      return ss;
    }
  }

  /// <summary>
  /// Represents a Repository Item for SmartChannelFactory
  /// </summary>
  internal class ServiceEndpointsRepositoryItem
  {
    #region //private attributes
    /// <summary>
    /// Pairs a resolved endpoint collection with the contract timestamp read when it was resolved.
    /// </summary>
    private DateTime _wsdlTimestamp;
    private ServiceEndpointCollection _serviceEndpoints;
    #endregion


    #region //constructors
    public ServiceEndpointsRepositoryItem()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceEndpointsRepositoryItem"/> class.
    /// </summary>
    /// <param name="wsdlTimestamp">The wsdl timestamp.</param>
    /// <param name="serviceEndpoints">The ServiceEndpoints.</param>
    public ServiceEndpointsRepositoryItem( DateTime wsdlTimestamp , ServiceEndpointCollection serviceEndpoints )
    {
      _serviceEndpoints = serviceEndpoints;
      _wsdlTimestamp = wsdlTimestamp;
    }
    #endregion

    #region //public properties
    /// <summary>
    /// Gets or sets the wsdl timestamp.
    /// </summary>
    /// <value>The wsdl timestamp.</value>
    public DateTime WsdlTimestamp
    {
      get { return _wsdlTimestamp; }
      set { _wsdlTimestamp = value; }
    }

    /// <summary>
    /// Gets or sets the service endpoints.
    /// </summary>
    /// <value>The service endpoints.</value>
    public ServiceEndpointCollection ServiceEndpoints
    {
      get { return _serviceEndpoints; }
      set { _serviceEndpoints = value; }
    }
    #endregion
  }
}
