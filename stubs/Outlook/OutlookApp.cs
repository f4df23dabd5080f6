// Stand-in for Outlook itself: the running application with one mailbox, its explorer and inspectors,
// and what an Outlook user does (mail arrives, compose and send, open, select, switch folder, delete,
// quit). A host program builds it with `new OutlookApp(name, address)` and hands it to the add-in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook.InMemory;

public class OutlookApp : Application
{
    readonly List<InspectorWindow> inspectors = new();
    bool quit;

    public OutlookApp(string userName, string userAddress, string version = "16.0.0.0")
    {
        Version = version;
        CurrentUser = new Person(userName, userAddress);
        Session = new Mailbox(this);
        Explorer = new ExplorerWindow(this, Inbox);
    }

    public string Version { get; }
    public Person CurrentUser { get; }
    public Mailbox Session { get; }
    public ExplorerWindow Explorer { get; }
    public IReadOnlyList<InspectorWindow> OpenInspectors => inspectors;

    // How item and new-mail events are delivered: at once by default; a host may post them to its
    // message loop, as Outlook raises them after the change that caused them.
    public Action<Action> Dispatch { get; set; } = a => a();

    public MailFolder Root => Session.Root;
    public MailFolder Inbox => Session.Folder(OlDefaultFolders.olFolderInbox);
    public MailFolder SentItems => Session.Folder(OlDefaultFolders.olFolderSentMail);
    public MailFolder DeletedItems => Session.Folder(OlDefaultFolders.olFolderDeletedItems);
    public MailFolder Drafts => Session.Folder(OlDefaultFolders.olFolderDrafts);
    public MailFolder Outbox => Session.Folder(OlDefaultFolders.olFolderOutbox);

    public event ItemSendEventHandler ItemSend;
    public event NewMailExEventHandler NewMailEx;
    event Action quitEvent;
    event Action Application.Quit { add => quitEvent += value; remove => quitEvent -= value; }
    public event ExplorerEventHandler ExplorerFolderSwitch;
    public event InspectorEventHandler InspectorActivate;

    NameSpace _Application.Session => Session;
    public Explorers Explorers => new WindowCount(() => quit ? 0 : 1);
    public Inspectors Inspectors => new WindowCount(() => inspectors.Count);
    public NameSpace GetNamespace(string type) => Session;
    public Explorer ActiveExplorer() => quit ? null : Explorer;
    public Inspector ActiveInspector() => inspectors.LastOrDefault();
    // No window object: the add-in hands it to Marshal.ReleaseComObject, which throws on managed objects under Mono.
    public object ActiveWindow() => null;

    /// <summary>A folder by its path under the mailbox root, e.g. "GalsaLia/Received Email"; null if missing.</summary>
    public MailFolder FindFolder(string path)
    {
        var folder = Root;
        foreach (var name in path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
        {
            folder = folder.Subfolders.List.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (folder == null) return null;
        }
        return folder;
    }

    public Mail FindItem(string entryID) => Session.Find(entryID);

    /// <summary>A new mail, in no folder yet; <paramref name="from"/> null is the current user.</summary>
    public Mail CreateMail(string subject, string body, Person from, params Person[] to)
    {
        var mail = new Mail(this) { Subject = subject, Body = body, From = from ?? CurrentUser };
        foreach (var person in to) mail.Recipients.Add(person);
        return mail;
    }

    /// <summary>The mail arrives in the Inbox: ItemAdd there, then NewMailEx with its EntryID.</summary>
    public Mail Receive(Mail mail)
    {
        mail.Sent = true;
        mail.UnRead = true;
        mail.ReceivedTime = DateTime.Now;
        mail.ReceivedByName = CurrentUser.Name;
        if (mail.Recipients.Count == 0) mail.Recipients.Add(CurrentUser);
        mail.Folder?.RemoveItem(mail);
        Inbox.AddItem(mail);
        Dispatch(() => NewMailEx?.Invoke(mail.EntryID));
        return mail;
    }

    /// <summary>
    /// Sends the mail: ItemSend first (a handler may cancel, then nothing else happens and false is
    /// returned), then the mail leaves its folder and its inspector and lands in Sent Items.
    /// <paramref name="fromThisOutlook"/> false is a mail sent from another device: no ItemSend.
    /// </summary>
    public bool Send(Mail mail, bool fromThisOutlook = true)
    {
        if (fromThisOutlook)
        {
            var cancel = false;
            ItemSend?.Invoke(mail, ref cancel);
            if (cancel) return false;
        }
        mail.Sent = true;
        mail.SentOn = DateTime.Now;
        mail.From ??= CurrentUser;
        CloseInspectors(mail);
        mail.Folder?.RemoveItem(mail);
        SentItems.AddItem(mail);
        return true;
    }

    public InspectorWindow OpenInspector(Mail mail)
    {
        var inspector = new InspectorWindow(this, mail);
        inspectors.Add(inspector);
        InspectorActivate?.Invoke(inspector);
        return inspector;
    }

    /// <summary>Outlook closes: Quit, then no explorer or inspector is left.</summary>
    public void Quit()
    {
        if (quit) return;
        quitEvent?.Invoke();
        quit = true;
        inspectors.Clear();
    }

    internal void Activate(InspectorWindow inspector)
    {
        if (!inspectors.Contains(inspector) || inspectors.Last() == inspector) return;
        inspectors.Remove(inspector);
        inspectors.Add(inspector);
        InspectorActivate?.Invoke(inspector);
    }

    internal void Close(InspectorWindow inspector) => inspectors.Remove(inspector);

    internal void CloseInspectors(Mail mail) => inspectors.RemoveAll(i => i.CurrentItem == mail);

    internal void RaiseFolderSwitch(ExplorerWindow explorer) => ExplorerFolderSwitch?.Invoke(explorer);

    sealed class WindowCount : Explorers, Inspectors
    {
        readonly Func<int> count;
        public WindowCount(Func<int> count) => this.count = count;
        public int Count => count();
    }
}

public class ExplorerWindow : Explorer
{
    readonly OutlookApp app;
    MailFolder current;
    List<Mail> selected = new();

    internal ExplorerWindow(OutlookApp app, MailFolder folder) { this.app = app; current = folder; }

    /// <summary>Setting it switches folder (the selection empties) and raises ExplorerFolderSwitch.</summary>
    public MAPIFolder CurrentFolder
    {
        get => current;
        set
        {
            current = (MailFolder)value;
            selected = new List<Mail>();
            app.RaiseFolderSwitch(this);
        }
    }

    /// <summary>The selected items that are still in the current folder.</summary>
    public Selection Selection => new ItemList(current, selected.Where(m => m.Folder == current));

    /// <summary>Selects items of the current folder, as the user clicks them in the list.</summary>
    public void Select(params Mail[] mails)
    {
        if (mails.Any(m => m.Folder != current)) throw new ArgumentException("Only items of the current folder can be selected.");
        selected = mails.ToList();
    }

    public void Display() { }
    public void Activate() { }
}

public class InspectorWindow : Inspector
{
    readonly OutlookApp app;
    internal InspectorWindow(OutlookApp app, Mail mail) { this.app = app; CurrentItem = mail; }
    public object CurrentItem { get; }
    /// <summary>Brings it to the front; InspectorActivate when it was not the active one.</summary>
    public void Activate() => app.Activate(this);
    public void Close() => app.Close(this);
}
