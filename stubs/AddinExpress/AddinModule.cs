// Stand-in for Add-in Express's add-in module base (AddinExpress.MSO.ADXAddinModule): the properties its
// designer code sets, the host application and version, and the startup, shutdown and error events.
// ADXLoader (Loader.cs) creates the module and starts it.
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO;

public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
public delegate void ADXError_EventHandler(ADXErrorEventArgs e);

public class ADXErrorEventArgs : EventArgs
{
    public ADXErrorEventArgs(System.Exception error) => ADXError = error;
    public System.Exception ADXError { get; }
    public bool Handled { get; set; }
}

[Flags]
public enum ADXOfficeHostApp { ohaOutlook = 1 }

public enum OfficeColorScheme { msoschemeColorful, msoschemeDarkGray, msoschemeBlack, msoschemeWhite }

public enum OutlookShutdownBehavior { Default, ShutdownOnOutlookQuit }

public class ADXAddinModule : Component
{
    Application events;

    public ADXAddinModule() => CurrentInstance = this;

    public static ADXAddinModule CurrentInstance { get; private set; }

    /// <summary>The Outlook application object the module was loaded into.</summary>
    public object HostApplication { get; private set; }
    /// <summary>The major number of the host's Version ("16.0.0.0" gives 16).</summary>
    public int HostMajorVersion { get; private set; }
    public OfficeColorScheme OfficeColorScheme { get; private set; }
    public OutlookShutdownBehavior OutlookShutdownBehavior { get; set; }

    public string AddinName { get; set; }
    public bool DisplayAlerts { get; set; }
    public bool HandleShortcuts { get; set; }
    public ADXOfficeHostApp SupportedApps { get; set; }

    public event ADXEvents_EventHandler AddinStartupComplete;
    public event ADXEvents_EventHandler AddinBeginShutdown;
    /// <summary>Raised for an exception thrown by a handler of the module's events and controls.</summary>
    public event ADXError_EventHandler OnError;

    public virtual IContainer GetContainer() => null;
    public virtual void UninstallControls() { }

    // COM registration with Office; nothing to register here.
    public static void ADXRegister(Type t) { }
    public static void ADXUnregister(Type t) { }

    /// <summary>Connects the module's Outlook event components, then raises AddinStartupComplete.</summary>
    internal void Start(object application, OfficeColorScheme colorScheme)
    {
        HostApplication = application;
        OfficeColorScheme = colorScheme;
        var version = (application as _Application)?.Version ?? "";
        HostMajorVersion = int.TryParse(version.Split('.')[0], out var major) ? major : 0;
        events = application as Application;
        foreach (var appEvents in Components.OfType<ADXOutlookAppEvents>()) appEvents.Connect(this, events);
        if (events != null) events.Quit += Shutdown;
        Run(() => AddinStartupComplete?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>Outlook quit (after the Quit event): AddinBeginShutdown, then the module is disposed.</summary>
    internal void Shutdown()
    {
        if (events == null) return;
        events.Quit -= Shutdown;
        events = null;
        foreach (var appEvents in Components.OfType<ADXOutlookAppEvents>()) appEvents.Disconnect();
        Run(() => AddinBeginShutdown?.Invoke(this, EventArgs.Empty));
        Dispose();
    }

    /// <summary>Runs a handler; what it throws goes to OnError, and on when no handler marks it handled.</summary>
    internal void Run(Action handler)
    {
        try
        {
            handler();
        }
        catch (System.Exception e) when (OnError != null)
        {
            var args = new ADXErrorEventArgs(e);
            OnError(args);
            if (!args.Handled) throw;
        }
    }

    IComponent[] Components => GetContainer()?.Components.Cast<IComponent>().ToArray() ?? new IComponent[0];

    protected override void Dispose(bool disposing)
    {
        if (disposing) GetContainer()?.Dispose();
        base.Dispose(disposing);
    }
}
