/*
 * Defines a configuration section that maps each service contract type to a WSDL address and
 * carries one set of binding timeouts and size limits. ClientSection holds a collection of
 * ServiceInfoElement entries keyed by contract type, plus a single BindingInfoElement. Callers
 * look up an entry by its contract type string through the collection indexer. ServiceWsdlUri
 * builds the address at read time by putting the "ServicesUriPrefix" app setting in front of the
 * stored value. The timeout getters fall back to fixed values, while the size and depth getters
 * rely on the DefaultValue declared on each property.
 */
using System;
using System.Configuration;

namespace Alrero.ServiceProxy.Configuration
{
    /// <summary>
    /// ConfigurationElement with basic config values managed
    /// </summary>
    public class ServiceInfoElement : ConfigurationElement
    {
        /// <summary>
        /// Attribute names as they appear in the XML; the property attributes and the base indexer
        /// lookups both use these constants, so renaming one changes the expected config markup.
        /// </summary>
        private const string _ServiceWsdlUri = "serviceWsdlUri";
        private const string _ServiceContractType = "serviceContractType";

        public ServiceInfoElement()
        { }

        /// <summary>
        /// Mandatory key field. Stores the service contract type.
        /// </summary>
        [ConfigurationProperty(_ServiceContractType, IsRequired = true, IsKey = true)]
        public string ServiceContractType
        {
            get
            {
                return (string)base[_ServiceContractType];
            }
        }

        /// <summary>
        /// Mandatory field. Stores the fully qualified URI to the WSDL metadata.
        /// </summary>
        [ConfigurationProperty(_ServiceWsdlUri, IsRequired = true, IsKey = false)]
        public string ServiceWsdlUri
        {
            get
            {
                var servicePrefix = ConfigurationManager.AppSettings["ServicesUriPrefix"];
                if (string.IsNullOrEmpty(servicePrefix))
                {
                    servicePrefix = "";
                }
                else
                {
                    servicePrefix += "/";
                }
                return servicePrefix + (string)base[_ServiceWsdlUri];
            }
        }
    }

    /// <summary>
    /// Entries are written as &lt;register&gt; elements, and each one becomes a ServiceInfoElement
    /// through CreateNewElement.
    /// </summary>
    [ConfigurationCollection(typeof(ServiceInfoElement), AddItemName = "register", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class ServiceInfoCollection : ConfigurationElementCollection
    {
        public ServiceInfoCollection()
        { }


        /// <summary>
        /// Hides the base indexer so callers get a typed element by contract type. BaseGet returns
        /// null when no entry has that key, so callers must handle null.
        /// </summary>
        public new ServiceInfoElement this[string serviceContractType]
        {
            get
            {
                return (ServiceInfoElement)BaseGet(serviceContractType);
            }
        }

        /// <summary>
        /// Must override this method to create new key/value configuration element
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            return new ServiceInfoElement();
        }

        /// <summary>
        /// The key is the required ServiceContractType attribute, so each contract type identifies
        /// at most one entry in the collection.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ServiceInfoElement)element).ServiceContractType;
        }
    }

    /// <summary>
    /// This ConfigurationSection object contains the collection as a child.
    /// </summary>
    public class ClientSection : ConfigurationSection
    {
        private const string SectionName = "serviceMetadataInfo";
        private const string BindingSectionName = "bindingMetadataInfo";

        public ClientSection()
        { }

        /// <summary>
        /// The service entries live in this collection, and it is marked as the section's default
        /// collection.
        /// </summary>
        [ConfigurationProperty(SectionName, IsDefaultCollection = true, IsRequired = false, Options = ConfigurationPropertyOptions.None)]
        public ServiceInfoCollection ServiceMetadataInfo
        {
            get
            {
                return (ServiceInfoCollection)base[SectionName];
            }
        }

        /// <summary>
        /// Not required, so reading it when the element is absent still returns an element whose
        /// getters yield their defaults.
        /// </summary>
        [ConfigurationProperty(BindingSectionName, IsRequired = false, Options = ConfigurationPropertyOptions.None)]
        public BindingInfoElement BindingInfo
        {
            get
            {
                return (BindingInfoElement)base[BindingSectionName];
            }
        }
    }

    public class BindingInfoElement : ConfigurationElement
    {
        private const string _sendTimeout = "sendTimeout";
        private const string _receiveTimeout = "receiveTimeout";
        private const string _maxReceivedMessageSize = "maxReceivedMessageSize";
        private const string _maxBufferPoolSize = "maxBufferPoolSize";
        private const string _maxArrayLength = "maxArrayLength";
        private const string _maxBytesPerRead = "maxBytesPerRead";
        private const string _maxDepth = "maxDepth";
        private const string _maxNameTableCharCount = "maxNameTableCharCount";
        private const string _maxStringContentLength = "maxStringContentLength";

        public BindingInfoElement()
        { }

        [ConfigurationProperty(_sendTimeout, IsRequired = false)]
        [TimeSpanValidator]
        public TimeSpan sendTimeout
        {
            get
            {
                // Starts at five minutes. If reading or casting the stored value throws, the empty
                // catch keeps this value. A stored zero is also replaced, so
                // sendTimeout="00:00:00" yields five minutes.
                var ts = TimeSpan.FromMinutes(5.0);
                try
                {
                    ts = (TimeSpan)base[_sendTimeout];
                    if (ts == TimeSpan.Zero)
                        ts = TimeSpan.FromMinutes(5.0);
                }
                catch {}
                return ts;
            }
        }

        [ConfigurationProperty(_receiveTimeout, IsRequired = false)]
        [TimeSpanValidator]
        public TimeSpan receiveTimeout
        {
            get
            {
                // Ten minutes is used only when reading throws. There is no zero check here, so a
                // stored or default TimeSpan.Zero is returned as zero.
                var ts = TimeSpan.FromMinutes(10.0);
                try
                {
                    ts = (TimeSpan)base[_receiveTimeout];
                }
                catch { }
                return ts;
            }
        }

        /// <summary>
        /// The DefaultValue literals carry the L suffix so the boxed value is a long and the (long)
        /// unboxing cast in the getter succeeds. An int default would fail that cast.
        /// </summary>
        [LongValidator]
        [ConfigurationProperty(_maxReceivedMessageSize, IsRequired = false, DefaultValue = 65536L)]
        public long maxReceivedMessageSize
        {
            get
            {
                return (long)base[_maxReceivedMessageSize];
            }
        }

        [ConfigurationProperty(_maxBufferPoolSize, IsRequired = false, DefaultValue = 524288L)]
        [LongValidator]
        public long maxBufferPoolSize
        {
            get
            {
                return (long)base[_maxBufferPoolSize];
            }
        }

        /// <summary>
        /// The int-valued limits below declare int defaults to match their (int) casts, and each
        /// returns the configured attribute or, if the attribute is absent, its declared default.
        /// </summary>
        [ConfigurationProperty(_maxArrayLength, IsRequired = false, DefaultValue = 16384)]
        [IntegerValidator]
        public int maxArrayLength
        {
            get
            {
                return (int)base[_maxArrayLength];
            }
        }

        [ConfigurationProperty(_maxBytesPerRead, IsRequired = false, DefaultValue = 4096)]
        [IntegerValidator]
        public int maxBytesPerRead
        {
            get
            {
                return (int)base[_maxBytesPerRead];
            }
        }

        [ConfigurationProperty(_maxDepth, IsRequired = false, DefaultValue = 32)]
        [IntegerValidator]
        public int maxDepth
        {
            get
            {
                return (int)base[_maxDepth];
            }
        }

        [ConfigurationProperty(_maxNameTableCharCount, IsRequired = false, DefaultValue = 16384)]
        [IntegerValidator]
        public int maxNameTableCharCount
        {
            get
            {
                return (int)base[_maxNameTableCharCount];
            }
        }

        /// <summary>
        /// Returns 8192 when the attribute is omitted. Any value given must parse as an int to pass
        /// IntegerValidator.
        /// </summary>
        [ConfigurationProperty(_maxStringContentLength, IsRequired = false, DefaultValue = 8192)]
        [IntegerValidator]
        public int maxStringContentLength
        {
            get
            {
                return (int)base[_maxStringContentLength];
            }
        }

    }
}
