/*
 * Builds a service proxy for the contract interface whose full name keys an entry in the
 * "wcfConfig/clientConfiguration" section, choosing the kind of proxy from the text of that
 * entry's URI. URIs containing ".asmx" get a web-service proxy built from the WSDL address, and
 * URIs containing ".svc" get a WCF channel. WCF channel factories are kept in AppDomainCacheHelper
 * under the upper-cased address, so every instance for one address reuses a single factory while
 * opening its own channel. Dispose chooses its cleanup from the service type recorded by the
 * constructor.
 */
using System;
using System.Linq;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Alrero.ServiceProxy.WCF;
using Alrero.ServiceProxy.WS;
using Alrero.ServiceProxy.Configuration;

namespace Alrero.ServiceProxy.Generic
{
    /// <summary>
    /// Utility class to create Service Proxy object for both Web Service(*.asmx) and WCF Service (*.svc) 
    /// </summary>
    /// <typeparam name="IServiceContract">Service contract may be a SOAP Web Service Interface or WCF Service Contract Interface</typeparam>
    public class GenericProxyFactory<IServiceContract> : IDisposable
        where IServiceContract : class
    {
        #region Locker Object
        /// <summary>
        /// Static in a generic class, so each closed contract type has its own lock; it makes the
        /// separate cache lookup and store below one step for factories of the same contract.
        /// </summary>
        private static readonly object _lock = new object();
        #endregion

        #region Private Fields

        private SmartChannelFactory2<IServiceContract> __wcfServiceFactory = null;
        private WebServiceProxyFactory<IServiceContract> __wsServiceFactory = null;
        private IServiceContract __serviceProxy = null;
        /// <summary>
        /// Set only after a proxy is built, so Dispose can pick the matching cleanup.
        /// </summary>
        private ServiceType __serviceType = ServiceType.UnKnown;

        #endregion

        #region Private Enum

        private enum ServiceType
        {
            UnKnown,
            WebService,
            WCF
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Create a new instance of GenericProxyFactory using config value in "ClientSection". 
        /// </summary>
        public GenericProxyFactory()
        {
            if (!typeof(IServiceContract).IsInterface)
            {
                throw new ArgumentException("The IServiceContract generic parameter must be an Interface.");
            }
            ClientSection mServiceConfiguration = ConfigurationManager.GetSection("wcfConfig/clientConfiguration") as ClientSection;
            // Keyed by the contract's namespace-qualified name, so the configuration entry must
            // use exactly that name.
            ServiceInfoElement mServiceInfoElement = mServiceConfiguration.ServiceMetadataInfo[typeof(IServiceContract).FullName];
            if (mServiceInfoElement == null)
            {
                throw new Exception(string.Format("Service info for {0} are not provided in configuration file.", typeof(IServiceContract).FullName));
            }
            Uri metadataUri = null;
            
            
            // Only an absolute URI is accepted; a relative or malformed value throws
            // UriFormatException carrying the configured text.
            if (Uri.TryCreate(mServiceInfoElement.ServiceWsdlUri, UriKind.Absolute, out metadataUri))
            {
                // This is a case-insensitive substring test over the whole URI, query included,
                // and it runs before the ".svc" test, so a URI containing both markers gets a
                // web-service proxy.
                if (metadataUri.AbsoluteUri.ToUpper().Contains(".ASMX"))
                {
                    metadataUri = metadataUri.AbsoluteUri.ToLower().EndsWith("?wsdl") ? metadataUri : new Uri(metadataUri + "?wsdl");
                    __wsServiceFactory = new WebServiceProxyFactory<IServiceContract>(metadataUri);
                    __serviceProxy = __wsServiceFactory.Build();
                    __serviceType = ServiceType.WebService;
                }
                else if (metadataUri.AbsoluteUri.ToUpper().Contains(".SVC"))
                {
                    lock (_lock)
                    {
                        // Addresses that differ only in case share a key. A missing entry, or one
                        // holding another type, yields null and a new factory; SetObject never
                        // replaces an existing key, so only the first factory stored under it is
                        // shared.
                        __wcfServiceFactory = AppDomainCacheHelper.GetObject(metadataUri.AbsoluteUri.ToUpper()) as SmartChannelFactory2<IServiceContract>;
                        if (__wcfServiceFactory == null)
                        {
                            __wcfServiceFactory = new SmartChannelFactory2<IServiceContract>();
                            GC.Collect();
                            AppDomainCacheHelper.SetObject(metadataUri.AbsoluteUri.ToUpper(), __wcfServiceFactory);
                        }
                    }
                    // Each instance opens its own channel, even when the factory is shared.
                    __serviceProxy = __wcfServiceFactory.CreateChannel();
                    __serviceType = ServiceType.WCF;
                }
            }
            else
            {
                throw new UriFormatException(mServiceInfoElement.ServiceWsdlUri);
            }
            // Reached when an absolute URI contains neither ".asmx" nor ".svc", so no branch built
            // a proxy.
            if (__serviceProxy == null)
            {
                throw new ArgumentException("Unknown type of service in: " + metadataUri.AbsoluteUri);
            }
        }

        #endregion

        #region Public Property

        /// <summary>
        /// Gets service proxy instance
        /// </summary>
        public IServiceContract ServiceProxy
        {
            get
            {
                return this.__serviceProxy;
            }
        }

        #endregion

        #region Public Method

        #region IDisposable Members

        /// <summary>
        /// The method to clean up the memory
        /// </summary>
        public void Dispose()
        {
            switch (__serviceType)
            {
                case ServiceType.WebService:
                    // The web-service proxy is disposed only if it implements IDisposable; the
                    // fields are cleared either way.
                    var wsServiceProxy = this.__serviceProxy as IDisposable;
                    if (wsServiceProxy != null)
                        wsServiceProxy.Dispose();
                    this.__serviceProxy = null;
                    this.__wsServiceFactory = null;
                    break;
                case ServiceType.WCF:
                    // WCF channels implement IChannel; Close ends the channel gracefully rather
                    // than aborting it, but a faulted channel can't be closed, so it is aborted.
                    // The factory stays open: it is shared per address through
                    // AppDomainCacheHelper with the next instances.
                    var channelProxy = this.__serviceProxy as IChannel;
                    if (channelProxy != null)
                    {
                        if (channelProxy.State == CommunicationState.Faulted)
                            channelProxy.Abort();
                        else
                            channelProxy.Close();
                    }
                    this.__serviceProxy = null;
                    this.__wcfServiceFactory = null;
                    break;
            }
        }

        #endregion

        #endregion
    }
}
