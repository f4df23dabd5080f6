// Stand-in for Add-in Express's Outlook event components: ADXOutlookAppEvents (application, explorer
// and inspector events) and ADXOutlookItemsEvents (the item events of one folder), raised from the
// Outlook stand-in's events. What a handler throws goes to the module's OnError.
using System;
using System.ComponentModel;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO;

public delegate void ADXOlItemSend_EventHandler(object sender, ADXOlItemSendEventArgs e);
public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);
public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);
public delegate void ADXOlNewMailEx_EventHandler(object sender, string entryIDCollection);

public class ADXOlItemSendEventArgs : EventArgs
{
    public ADXOlItemSendEventArgs(object item) => Item = item;
    public object Item { get; }
    /// <summary>Set to true to stop the send.</summary>
    public bool Cancel { get; set; }
}

public class ADXOutlookAppEvents : Component
{
    ADXAddinModule module;
    Application app;

    public ADXOutlookAppEvents(IContainer container) => container?.Add(this);

    public event ADXOlItemSend_EventHandler ItemSend;
    public event EventHandler Quit;
    /// <summary>An inspector came to the front; folderName is the FolderPath of its item's folder ("" for none).</summary>
    public event ADXOlInspector_EventHandler InspectorActivate;
    public event ADXOlExplorer_EventHandler ExplorerFolderSwitch;
    /// <summary>New mail arrived; the EntryIDs are comma-separated.</summary>
    public event ADXOlNewMailEx_EventHandler NewMailEx;

    internal void Connect(ADXAddinModule module, Application app)
    {
        this.module = module;
        this.app = app;
        if (app == null) return;
        app.ItemSend += OnItemSend;
        app.NewMailEx += OnNewMailEx;
        app.Quit += OnQuit;
        app.ExplorerFolderSwitch += OnExplorerFolderSwitch;
        app.InspectorActivate += OnInspectorActivate;
    }

    internal void Disconnect()
    {
        if (app == null) return;
        app.ItemSend -= OnItemSend;
        app.NewMailEx -= OnNewMailEx;
        app.Quit -= OnQuit;
        app.ExplorerFolderSwitch -= OnExplorerFolderSwitch;
        app.InspectorActivate -= OnInspectorActivate;
        app = null;
    }

    void OnItemSend(object item, ref bool cancel)
    {
        var e = new ADXOlItemSendEventArgs(item) { Cancel = cancel };
        module.Run(() => ItemSend?.Invoke(this, e));
        cancel = e.Cancel;
    }

    void OnNewMailEx(string entryIDs) => module.Run(() => NewMailEx?.Invoke(this, entryIDs));
    void OnQuit() => module.Run(() => Quit?.Invoke(this, EventArgs.Empty));
    void OnExplorerFolderSwitch(Explorer explorer) => module.Run(() => ExplorerFolderSwitch?.Invoke(this, explorer));

    void OnInspectorActivate(Inspector inspector)
    {
        var folder = (inspector.CurrentItem as _MailItem)?.Parent as MAPIFolder;
        module.Run(() => InspectorActivate?.Invoke(this, inspector, folder?.FolderPath ?? ""));
    }
}

public enum ADXOlDefaultFolders
{
    olFolderDeletedItems = 3,
    olFolderOutbox = 4,
    olFolderSentMail = 5,
    olFolderInbox = 6,
    olFolderDrafts = 16,
}

/// <summary>The item events of one folder: a subclass overrides ProcessItemAdd (and the others if it wants them).</summary>
public abstract class ADXOutlookItemsEvents : IDisposable
{
    Items items;

    protected ADXOutlookItemsEvents(ADXAddinModule module) => Module = module;

    public ADXAddinModule Module { get; }
    public object FolderObj { get; private set; }
    public object ItemsObj => items;
    public bool IsConnected => items != null;

    /// <summary>Listens to the folder's items: ItemAdd calls ProcessItemAdd, and so on.</summary>
    public void ConnectTo(object folder, bool eventClassReleasesComObject)
    {
        // This stub ignores eventClassReleasesComObject. In Add-in Express, that argument decides
        // whether the class releases the folder's COM objects itself.
        RemoveConnection();
        var mapiFolder = folder as MAPIFolder ?? throw new ArgumentException("Not an Outlook folder.", nameof(folder));
        FolderObj = mapiFolder;
        items = mapiFolder.Items;
        items.ItemAdd += OnItemAdd;
        items.ItemChange += OnItemChange;
        items.ItemRemove += OnItemRemove;
    }

    public void ConnectTo(ADXOlDefaultFolders folder, bool eventClassReleasesComObject) =>
        ConnectTo(((_Application)Module.HostApplication).Session.GetDefaultFolder((OlDefaultFolders)folder), eventClassReleasesComObject);

    public void RemoveConnection()
    {
        if (items != null)
        {
            items.ItemAdd -= OnItemAdd;
            items.ItemChange -= OnItemChange;
            items.ItemRemove -= OnItemRemove;
        }
        items = null;
        FolderObj = null;
    }

    public abstract void ProcessItemAdd(object item);
    public virtual void ProcessItemChange(object item) { }
    public virtual void ProcessItemRemove() { }

    public void Dispose() => RemoveConnection();

    void OnItemAdd(object item) => Run(() => ProcessItemAdd(item));
    void OnItemChange(object item) => Run(() => ProcessItemChange(item));
    void OnItemRemove() => Run(ProcessItemRemove);
    void Run(Action handler) { if (Module != null) Module.Run(handler); else handler(); }
}
