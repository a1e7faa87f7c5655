// Stand-in for the .NET Framework's WCF activation (ServiceHost and ServiceHostFactory), for Mono:
// Mono's contract generator adds a service method's [OperationBehavior] once per interface of the
// contract, Mono's ServiceHostFactory.CreateServiceHost(string, Uri[]) is not implemented, and
// Mono's ContractDescription.GetContract leaves the interface's contract behaviors out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.Web.Compilation;

namespace WcfActivation
{
    /// <summary>
    /// Named by a .svc file's Factory attribute.
    /// </summary>
    public class ContractServiceHostFactory : ServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            return new ContractServiceHost(BuildManager.GetType(constructorString, true), baseAddresses);
        }
    }

    /// <summary>
    /// A ServiceHost whose contracts are built from each [ServiceContract] interface of the service
    /// type, with the interface's contract behavior attributes, keyed by the interface's full name;
    /// the service type's own behavior attributes ([ServiceBehavior]) go into the description.
    /// </summary>
    public class ContractServiceHost : ServiceHost
    {
        private Type _serviceType;

        public ContractServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
            _serviceType = serviceType;
            InitializeDescription(serviceType, new UriSchemeKeyedCollection(baseAddresses));
        }

        protected override ServiceDescription CreateDescription(out IDictionary<string, ContractDescription> implementedContracts)
        {
            implementedContracts = new Dictionary<string, ContractDescription>();
            foreach (Type contractType in _serviceType.GetInterfaces().Where(i => i.IsDefined(typeof(ServiceContractAttribute), false)))
            {
                ContractDescription contract = ContractDescription.GetContract(contractType);
                foreach (IContractBehavior behavior in contractType.GetCustomAttributes(false).OfType<IContractBehavior>())
                    contract.Behaviors.Add(behavior);
                implementedContracts[contractType.FullName] = contract;
            }
            ServiceDescription description = ServiceDescription.GetService(_serviceType);
            foreach (IServiceBehavior behavior in _serviceType.GetCustomAttributes(true).OfType<IServiceBehavior>())
                description.Behaviors.Add(behavior);
            return description;
        }
    }
}
