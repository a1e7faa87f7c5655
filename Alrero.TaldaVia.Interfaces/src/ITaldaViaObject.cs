using System;
using Alrero.TaldaVia.Entities;

namespace Alrero.TaldaVia.Interfaces
{

    /// <summary>
    /// Clase factory que sirve para instanciar un objeto con las interfaces de un componente de negocios.
    /// La misma lee del config el nombre del ensamblado y la clase donde reside.
    /// </summary>
    public class ITaldaViaObject
    {
        private ITaldaViaObject() { }

        /// <summary>
        /// Obtiene una instancia del proxy WCF.
        /// </summary>
        /// <returns>Instancia de la interfaz que implementa el objeto proxy WCF</returns>
        public static ITaldaVia GetObject()
        {
            //Proxy WCF
            string sAssembly = System.Configuration.ConfigurationManager.AppSettings["TaldaViaProxyAssembly"];

            if (sAssembly == null)
                throw (new Exception("TaldaViaProxyAssembly Key not found in appSettings section"));

            // This applies to every thread in the current AppDomain, not just the proxy, and runs
            // again on each call.
            AppDomain.CurrentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);

            // The type name comes from the setting, so the class must be TaldaVia in a namespace
            // equal to the assembly name: "X.Proxy" loads "X.Proxy.TaldaVia".
            return (ITaldaVia)AppDomain.CurrentDomain.CreateInstanceAndUnwrap(sAssembly, sAssembly + ".TaldaVia");
        }

        private static volatile ITaldaVia _Instance = null;
        private static object _Mutex = new object();

        /// <summary>
        /// Obtiene una instancia del objeto
        /// </summary>
        /// <returns>Instancia, si la misma no existe la crea</returns>
        public static ITaldaVia GetSingletonObject()
        {
            // If GetObject throws, _Instance stays null and the next call tries again.
            if (_Instance == null)
                lock (_Mutex)
                    if (_Instance == null)
                        _Instance = ITaldaViaObject.GetObject();

            return _Instance;
        }
    }
}
