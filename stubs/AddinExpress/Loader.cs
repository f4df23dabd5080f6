// Stand-in for Add-in Express's loader, the part Office starts: it gives the add-in module an AppDomain
// whose configuration file is the add-in's own (GalsaLia.EmailManager.dll.config, which both
// ConfigurationManager.AppSettings and the add-in's AppState.Settings read), creates the module, hands it
// the Outlook application and raises its startup.
//
// Design: the host program runs inside that AppDomain, so it drives Outlook and the module directly and
// nothing is marshalled. Its Main (default domain) calls
//     return ADXLoader.RunInAddinDomain(configFile, HostMain, args);
// which makes the domain (ApplicationBase: the host's directory; AppDomainSetup.ConfigurationFile: the
// given file, which Mono honours, unlike SetData("APP_CONFIG_FILE")) and calls the static HostMain(args)
// there. HostMain builds the Outlook stand-in and calls
//     var module = ADXLoader.Load(typeof(AddinModule), outlookApp);
// which creates the module, connects its Outlook event components and raises AddinStartupComplete.
// When Outlook quits (OutlookApp.Quit) the module gets AddinBeginShutdown and is disposed. The domain is not
// unloaded: it goes with the process, as Office's add-in domains do; Mono now and then aborts the whole process
// when it unloads a domain whose thread-pool work (timer and socket callbacks) is still running.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace AddinExpress.MSO;

public static class ADXLoader
{
    /// <summary>Runs the static <paramref name="hostMain"/> in a new AppDomain configured by <paramref name="configFile"/>; returns its exit code.</summary>
    public static int RunInAddinDomain(string configFile, Func<string[], int> hostMain, string[] args)
    {
        var method = hostMain.Method;
        if (!method.IsStatic) throw new ArgumentException("The host entry must be a static method.", nameof(hostMain));
        var setup = new AppDomainSetup
        {
            ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationFile = Path.GetFullPath(configFile),
        };
        var domain = AppDomain.CreateDomain(Path.GetFileName(configFile), null, setup);
        var entry = (DomainEntry)domain.CreateInstanceAndUnwrap(typeof(DomainEntry).Assembly.FullName, typeof(DomainEntry).FullName);
        return entry.Run(method.DeclaringType.AssemblyQualifiedName, method.Name, args);
    }

    /// <summary>Creates the module, hands it the Outlook application and raises its startup.</summary>
    public static ADXAddinModule Load(Type moduleType, object outlookApplication, OfficeColorScheme colorScheme = OfficeColorScheme.msoschemeColorful)
    {
        var module = (ADXAddinModule)Activator.CreateInstance(moduleType);
        module.Start(outlookApplication, colorScheme);
        return module;
    }

    sealed class DomainEntry : MarshalByRefObject
    {
        public int Run(string typeName, string methodName, string[] args)
        {
            var method = Type.GetType(typeName, true).GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string[]) }, null);
            try
            {
                return (int)method.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
