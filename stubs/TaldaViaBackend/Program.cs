// Stand-in for the TaldaVia backend server: hosts the stand-in component over WCF, with the
// metadata (MEX, contract timestamp) that SmartChannelFactory2 resolves the endpoint from.
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using Alrero.TaldaVia.Interfaces;
using WcfActivation;

namespace TaldaViaBackend
{
    internal static class Program
    {
        /// <summary>
        /// The base address is the first argument, else the TaldaViaBackendAddress setting. Runs until stopped.
        /// </summary>
        private static void Main(string[] args)
        {
            Uri address = new Uri(args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["TaldaViaBackendAddress"]);
            using (ServiceHost host = new ContractServiceHost(typeof(TaldaVia), address))
            {
                ServiceEndpoint soap = host.AddServiceEndpoint(typeof(ITaldaVia), new BasicHttpBinding(), "soap");
                ServiceMetadataBehavior metadata = new ServiceMetadataBehavior { HttpGetEnabled = true };
                host.Description.Behaviors.Add(metadata);
                host.AddServiceEndpoint("IMetadataExchange", new CustomBinding(
                    new TextMessageEncodingBindingElement(MessageVersion.Soap12WSAddressing10, Encoding.UTF8), new HttpTransportBindingElement()), "");
                metadata.MetadataExporter.ExportEndpoint(soap);
                host.Open();
                Console.WriteLine("TaldaVia backend stand-in listening at {0} (metadata: {0}?wsdl)", address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
