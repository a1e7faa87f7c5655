/*
 * Tests the proxy library's parts under the test domain's own configuration: the wcfConfig client
 * section, GenericProxyFactory's rejections, SmartChannelFactory2's endpoint from metadata and its
 * part in a transaction, the ranking of endpoints, the WSDL contract timestamp round trip,
 * AppDomainCacheHelper and the singleton proxy.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using System.Transactions;
using Alrero.ServiceProxy.Configuration;
using Alrero.ServiceProxy.Generic;
using Alrero.ServiceProxy.WCF;
using Alrero.ServiceProxy.WCF.Metadata;
using Alrero.TaldaVia.Interfaces;
using Xunit;

namespace Alrero.TaldaVia.Tests
{
    /// <summary>
    /// The three empty interfaces serve only as configuration keys: IUnregistered has no entry,
    /// IRelativeAddress has the relative address TaldaVia.svc, and IUnknownKind has a kind of
    /// service the factory does not know.
    /// </summary>
    public interface IUnregistered { }

    public interface IRelativeAddress { }

    public interface IUnknownKind { }

    /// <summary>
    /// Exposes the protected GetBestServiceEndpoint so a test can rank endpoints it builds; each
    /// endpoint gets this factory's contract and a BasicHttpBinding, so only the addresses differ.
    /// </summary>
    public class BestEndpointFactory : SmartChannelFactory2<ITaldaVia>
    {
        public ServiceEndpoint Best(params string[] addresses)
        {
            ServiceEndpointCollection endpoints = new System.ServiceModel.Description.ServiceDescription().Endpoints;
            foreach (string address in addresses)
                endpoints.Add(new ServiceEndpoint(Endpoint.Contract, new BasicHttpBinding(), new EndpointAddress(address)));
            return GetBestServiceEndpoint(endpoints);
        }
    }

    public class LibraryTests
    {
        public LibraryTests()
        {
            MonoConfiguration.Keep();
        }

        [Fact]
        public void ConfigurationFindsEntriesByContractAndFillsBindingDefaults()
        {
            ClientSection client = (ClientSection)ConfigurationManager.GetSection("wcfConfig/clientConfiguration");

            // A contract with no entry yields null rather than an exception.
            Assert.Equal("TaldaVia.svc", client.ServiceMetadataInfo[typeof(IRelativeAddress).FullName].ServiceWsdlUri);
            Assert.Null(client.ServiceMetadataInfo[typeof(IUnregistered).FullName]);
            Assert.Equal(TimeSpan.FromMinutes(5), client.BindingInfo.sendTimeout);
            Assert.Equal(65536L, client.BindingInfo.maxReceivedMessageSize);
            Assert.Equal(524288L, client.BindingInfo.maxBufferPoolSize);
            Assert.Equal(16384, client.BindingInfo.maxArrayLength);
        }

        [Fact]
        public void GenericProxyFactoryRejectsWhatItCannotServe()
        {
            // Each case fails in its own way: string as the contract gives an ArgumentException, a
            // missing entry a plain Exception, a relative address a UriFormatException whose
            // message is the address itself, and an unknown kind an ArgumentException.
            Assert.IsType<ArgumentException>(Record.Exception(() => new GenericProxyFactory<string>()));
            Assert.StartsWith("Service info for " + typeof(IUnregistered).FullName, Assert.Throws<Exception>(() => new GenericProxyFactory<IUnregistered>()).Message);
            Assert.Equal("TaldaVia.svc", Assert.Throws<UriFormatException>(() => new GenericProxyFactory<IRelativeAddress>()).Message);
            Assert.StartsWith("Unknown type of service in: ", Assert.Throws<ArgumentException>(() => new GenericProxyFactory<IUnknownKind>()).Message);
        }

        [Fact]
        public void SmartChannelFactory2TakesTheEndpointFromMetadataWithTheConfiguredLimits()
        {
            using (var factory = new SmartChannelFactory2<ITaldaVia>())
            {
                ServiceEndpoint endpoint = factory.Endpoint;
                BasicHttpBinding binding = Assert.IsType<BasicHttpBinding>(endpoint.Binding);

                // The address comes from the service's metadata, where the backend adds its SOAP
                // endpoint under soap; the timeouts and quotas come from the configuration.
                Assert.EndsWith("/TaldaVia.svc/soap", endpoint.Address.Uri.AbsoluteUri);
                Assert.Equal(TimeSpan.FromMinutes(5), binding.SendTimeout);
                Assert.Equal(TimeSpan.FromMinutes(2), binding.ReceiveTimeout);
                Assert.Equal(65536, binding.ReaderQuotas.MaxStringContentLength);
                Assert.Equal(16, binding.ReaderQuotas.MaxDepth);

                using (var cached = new SmartChannelFactory<ITaldaVia>())
                    Assert.Equal(endpoint.Address, cached.Endpoint.Address);
            }
        }

        [Fact]
        public void BestEndpointIsTheMostTrustedZoneThenTheScheme()
        {
            BestEndpointFactory factory = new BestEndpointFactory();

            // Worked cases: the loopback addresses beat example.com, and of those, net.tcp beats
            // http; on example.com alone, http beats net.tcp; a lone net.tcp address on
            // example.com gives no endpoint.
            Assert.Equal("net.tcp://127.0.0.1/b", factory.Best("http://example.com/a", "http://127.0.0.1/b", "net.tcp://127.0.0.1/b").Address.Uri.ToString());
            Assert.Equal("http://example.com/a", factory.Best("net.tcp://example.com/a", "http://example.com/a").Address.Uri.ToString());
            Assert.Null(factory.Best("net.tcp://example.com/a"));
        }

        private static void CompleteWithEnlisted(SmartChannelFactory2<ITaldaVia> factory)
        {
            // As a volatile enlistment the factory is asked to prepare when the scope ends; if it
            // votes no, Dispose throws TransactionAbortedException.
            using (TransactionScope scope = new TransactionScope())
            {
                Transaction.Current.EnlistVolatile(factory, EnlistmentOptions.None);
                scope.Complete();
            }
        }

        [Fact]
        public void EnlistedFactoryCommitsWhileOpenAndRollsBackOnceClosed()
        {
            SmartChannelFactory2<ITaldaVia> factory = new SmartChannelFactory2<ITaldaVia>();
            factory.Open();
            CompleteWithEnlisted(factory);

            factory.Close();

            Assert.Throws<TransactionAbortedException>(() => CompleteWithEnlisted(factory));
        }

        [Fact]
        public void ClosingTheFactoryRollsBackTheActiveTransaction()
        {
            SmartChannelFactory2<ITaldaVia> factory = new SmartChannelFactory2<ITaldaVia>();
            factory.Open();

            using (new TransactionScope())
            {
                // Closing aborts the ambient transaction even though the factory was never
                // enlisted in it.
                factory.Close();

                Assert.Equal(TransactionStatus.Aborted, Transaction.Current.TransactionInformation.Status);
            }
        }

        [Fact]
        public void ContractTimestampExportedInTheWsdlIsImportedBack()
        {
            ContractDescription contract = ContractDescription.GetContract(typeof(ITaldaVia));
            WsdlContractTimestampAttribute stamp = new WsdlContractTimestampAttribute();
            contract.Behaviors.Add(stamp);
            WsdlExporter exporter = new WsdlExporter();
            exporter.ExportContract(contract);

            WsdlImporter importer = new WsdlImporter(exporter.GetGeneratedMetadata());
            importer.WsdlImportExtensions.Add(new WsdlContractTimestampImporter());
            ContractDescription imported = importer.ImportAllContracts()[0];

            WsdlContractTimestampAttribute read = imported.Behaviors.Find<WsdlContractTimestampAttribute>();
            // The timestamp survives only to whole seconds; for example, ticks of 25,000,001 come
            // back as 20,000,000, since TicksPerSecond is 10,000,000.
            Assert.Equal(stamp.TimeStamp.AddTicks(-(stamp.TimeStamp.Ticks % TimeSpan.TicksPerSecond)), read.TimeStamp);
        }

        [Fact]
        public void CacheKeepsTheFirstValueUntilRemoved()
        {
            object first = new object();
            Assert.True(AppDomainCacheHelper.SetObject("cache-test", first));
            // A second SetObject on an existing key returns false and keeps the first value; the
            // loops below repeat set, get and remove for 50,000 keys across threads.
            Assert.False(AppDomainCacheHelper.SetObject("cache-test", new object()));
            Assert.Same(first, AppDomainCacheHelper.GetObject("cache-test"));

            AppDomainCacheHelper.RemoveObject("cache-test");

            Assert.Null(AppDomainCacheHelper.GetObject("cache-test"));

            Parallel.For(0, 50000, i => AppDomainCacheHelper.SetObject("cache-test-" + i, first));
            Parallel.For(0, 50000, i => Assert.Same(first, AppDomainCacheHelper.GetObject("cache-test-" + i)));
            Parallel.For(0, 50000, i => AppDomainCacheHelper.RemoveObject("cache-test-" + i));
        }

        [Fact]
        public void SingletonObjectIsCreatedOnce()
        {
            ITaldaVia singleton = ITaldaViaObject.GetSingletonObject();

            Assert.IsType<ProxyWS.TaldaVia>(singleton);
            Assert.Same(singleton, ITaldaViaObject.GetSingletonObject());
        }
    }
}
