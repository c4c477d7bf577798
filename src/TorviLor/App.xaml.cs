using System.Reflection;
using log4net;
using log4net.Config;

namespace TorviLor
{
    public partial class App
    {
        public App()
        {
            // Log to the console, everything from debug up.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
        }
    }
}
