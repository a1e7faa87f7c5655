using System.Configuration;
using System.Reflection;
using System.Web.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alrero.TaldaVia.Tests
{
    /// <summary>
    /// Mono: the first WSDL read (System.Web.Services) outside ASP.NET makes System.Web put its web
    /// configuration system into ConfigurationManager, which loses this process's .config file
    /// (appSettings and wcfConfig read null afterwards). A test domain makes that switch happen at
    /// once and puts the application's configuration system back; under ASP.NET there is no switch.
    /// </summary>
    internal static class MonoConfiguration
    {
        private static bool _kept;

        internal static void Keep()
        {
            lock (typeof(MonoConfiguration))
            {
                if (_kept)
                    return;
                const BindingFlags Internal = BindingFlags.NonPublic | BindingFlags.Static;
                object application = typeof(ConfigurationManager).GetField("configSystem", Internal).GetValue(null);
                typeof(WebConfigurationManager).GetMethod("Init", Internal).Invoke(null, null);
                typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", Internal).Invoke(null, new[] { application });
                _kept = true;
            }
        }
    }
}
