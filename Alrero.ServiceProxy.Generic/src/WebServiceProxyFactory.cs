using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Alrero.ServiceProxy.Generic;

namespace Alrero.ServiceProxy.WS
{
    /// <summary>
    /// Utility class to create a SOAP 1.1 document/literal proxy for a Web Service (*.asmx) from its
    /// WSDL. The proxy is a SoapHttpClientProtocol subclass emitted at run time that implements
    /// IServiceContract; operation, element and parameter names and the address come from the WSDL.
    /// </summary>
    /// <typeparam name="IServiceContract">Web Service Interface; each method maps to the WSDL operation of the same name</typeparam>
    public class WebServiceProxyFactory<IServiceContract>
        where IServiceContract : class
    {
        #region Private Fields

        /// <summary>
        /// The emitted proxy type and the service address are kept per WSDL address in
        /// AppDomainCacheHelper, so the WSDL is read and the type emitted once per AppDomain.
        /// </summary>
        private static readonly object _lock = new object();
        private Uri __metadataUri;

        #endregion

        #region Constructor

        public WebServiceProxyFactory(Uri metadataUri)
        {
            __metadataUri = metadataUri;
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Creates a new proxy instance; its Dispose releases the proxy's resources.
        /// </summary>
        public IServiceContract Build()
        {
            Tuple<Type, string> proxyType;
            lock (_lock)
            {
                string key = typeof(IServiceContract).FullName + " " + __metadataUri.AbsoluteUri.ToUpper();
                proxyType = AppDomainCacheHelper.GetObject(key) as Tuple<Type, string>;
                if (proxyType == null)
                {
                    proxyType = EmitProxyType();
                    AppDomainCacheHelper.SetObject(key, proxyType);
                }
            }
            SoapHttpClientProtocol proxy = (SoapHttpClientProtocol)Activator.CreateInstance(proxyType.Item1);
            proxy.Url = proxyType.Item2;
            return (IServiceContract)(object)proxy;
        }

        #endregion

        #region Private Methods

        private Tuple<Type, string> EmitProxyType()
        {
            ServiceDescription wsdl;
            using (WebClient client = new WebClient())
            using (Stream stream = client.OpenRead(__metadataUri))
                wsdl = ServiceDescription.Read(stream);

            // The SOAP 1.1 port: Soap12AddressBinding derives from SoapAddressBinding, so the exact type is asked for.
            Port port = wsdl.Services.Cast<Service>().SelectMany(s => s.Ports.Cast<Port>())
                .First(p => p.Extensions.Cast<object>().Any(e => e.GetType() == typeof(SoapAddressBinding)));
            string address = port.Extensions.OfType<SoapAddressBinding>().First().Location;
            Binding binding = wsdl.Bindings[port.Binding.Name];
            PortType portType = wsdl.PortTypes[binding.Type.Name];

            TypeBuilder type = AppDomain.CurrentDomain
                .DefineDynamicAssembly(new AssemblyName(typeof(IServiceContract).Name + "WebServiceProxy"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule(typeof(IServiceContract).Name + "WebServiceProxy")
                .DefineType(typeof(IServiceContract).Name + "WebServiceProxy", TypeAttributes.Public, typeof(SoapHttpClientProtocol), new[] { typeof(IServiceContract) });
            type.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(WebServiceBindingAttribute).GetConstructor(new[] { typeof(string), typeof(string) }), new object[] { binding.Name, wsdl.TargetNamespace }));

            foreach (MethodInfo method in typeof(IServiceContract).GetMethods())
            {
                OperationBinding operationBinding = binding.Operations.Cast<OperationBinding>().First(o => o.Name == method.Name);
                Operation operation = portType.Operations.Cast<Operation>().First(o => o.Name == method.Name);
                XmlQualifiedName input = wsdl.Messages[operation.Messages.Input.Message.Name].Parts[0].Element;
                XmlQualifiedName output = wsdl.Messages[operation.Messages.Output.Message.Name].Parts[0].Element;
                string[] inputNames = GetChildElementNames(wsdl, input);
                string[] outputNames = GetChildElementNames(wsdl, output);
                ParameterInfo[] parameters = method.GetParameters();

                MethodBuilder builder = type.DefineMethod(method.Name,
                    MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                    method.ReturnType, parameters.Select(p => p.ParameterType).ToArray());
                builder.SetCustomAttribute(new CustomAttributeBuilder(
                    typeof(SoapDocumentMethodAttribute).GetConstructor(new[] { typeof(string) }),
                    new object[] { operationBinding.Extensions.OfType<SoapOperationBinding>().First().SoapAction },
                    new[] { "RequestElementName", "RequestNamespace", "ResponseElementName", "ResponseNamespace", "Use", "ParameterStyle" }
                        .Select(name => typeof(SoapDocumentMethodAttribute).GetProperty(name)).ToArray(),
                    new object[] { input.Name, input.Namespace, output.Name, output.Namespace, SoapBindingUse.Literal, SoapParameterStyle.Wrapped }));
                // Arguments go in the interface's order under the names that the WSDL gives them.
                for (int i = 0; i < parameters.Length; i++)
                    builder.DefineParameter(i + 1, ParameterAttributes.In, inputNames[i]);
                // The result element takes the WSDL's name; a list result stays wrapped in it, as ASMX writes it.
                Type resultAttribute = typeof(IEnumerable).IsAssignableFrom(method.ReturnType) && method.ReturnType != typeof(string)
                    ? typeof(XmlArrayAttribute) : typeof(XmlElementAttribute);
                if (outputNames.Length > 0)
                    builder.DefineParameter(0, ParameterAttributes.Retval, null).SetCustomAttribute(new CustomAttributeBuilder(
                        resultAttribute.GetConstructor(new[] { typeof(string) }), new object[] { outputNames[0] }));

                // return (ReturnType)this.Invoke(method.Name, new object[] { arguments })[0];
                ILGenerator il = builder.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldstr, method.Name);
                il.Emit(OpCodes.Ldc_I4, parameters.Length);
                il.Emit(OpCodes.Newarr, typeof(object));
                for (int i = 0; i < parameters.Length; i++)
                {
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldarg, i + 1);
                    if (parameters[i].ParameterType.IsValueType)
                        il.Emit(OpCodes.Box, parameters[i].ParameterType);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Call, typeof(SoapHttpClientProtocol).GetMethod("Invoke", BindingFlags.Instance | BindingFlags.NonPublic));
                if (method.ReturnType == typeof(void))
                    il.Emit(OpCodes.Pop);
                else
                {
                    il.Emit(OpCodes.Ldc_I4_0);
                    il.Emit(OpCodes.Ldelem_Ref);
                    il.Emit(OpCodes.Unbox_Any, method.ReturnType);
                }
                il.Emit(OpCodes.Ret);
            }

            return Tuple.Create(type.CreateType(), address);
        }

        /// <summary>
        /// Names of the elements in the sequence of a wrapper element declared in the WSDL's types.
        /// </summary>
        private static string[] GetChildElementNames(ServiceDescription wsdl, XmlQualifiedName element)
        {
            XmlSchemaElement declaration = wsdl.Types.Schemas.Cast<XmlSchema>()
                .Where(s => s.TargetNamespace == element.Namespace)
                .SelectMany(s => s.Items.OfType<XmlSchemaElement>()).First(e => e.Name == element.Name);
            XmlSchemaSequence sequence = ((XmlSchemaComplexType)declaration.SchemaType).Particle as XmlSchemaSequence;
            return sequence == null ? new string[0] : sequence.Items.OfType<XmlSchemaElement>().Select(e => e.Name).ToArray();
        }

        #endregion
    }
}
