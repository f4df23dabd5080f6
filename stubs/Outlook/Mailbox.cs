// Stand-in for Outlook's MAPI namespace and one mailbox store: the root folder with Inbox, Sent Items,
// Deleted Items, Drafts and Outbox, folders added under any folder, and the items in them, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook.InMemory;

public class Mailbox : NameSpace
{
    readonly OutlookApp app;
    readonly Dictionary<OlDefaultFolders, MailFolder> defaults = new();

    internal Mailbox(OutlookApp app)
    {
        this.app = app;
        StoreID = Ids.New();
        Root = new MailFolder(app, this, app.CurrentUser.Address, null);
        defaults[OlDefaultFolders.olFolderInbox] = Root.Subfolders.Add("Inbox");
        defaults[OlDefaultFolders.olFolderSentMail] = Root.Subfolders.Add("Sent Items");
        defaults[OlDefaultFolders.olFolderDeletedItems] = Root.Subfolders.Add("Deleted Items");
        defaults[OlDefaultFolders.olFolderDrafts] = Root.Subfolders.Add("Drafts");
        defaults[OlDefaultFolders.olFolderOutbox] = Root.Subfolders.Add("Outbox");
    }

    public string StoreID { get; }
    public MailFolder Root { get; }
    public Recipient CurrentUser => app.CurrentUser;
    public Folders Folders => new FolderList(null, new List<MailFolder> { Root });

    /// <summary>
    /// Only Inbox, Sent Items, Deleted Items, Drafts and Outbox exist here. Asking for any other
    /// default folder, such as Calendar or Contacts, throws, where Outlook returns that folder.
    /// </summary>
    public MailFolder Folder(OlDefaultFolders folderType) =>
        defaults.TryGetValue(folderType, out var folder) ? folder : throw Ids.NotFound();

    public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType) => Folder(folderType);

    /// <summary>The item with this EntryID in any folder; a COMException when there is none.</summary>
    public object GetItemFromID(string entryIDItem, object entryIDStore = null) => Find(entryIDItem) ?? throw Ids.NotFound();

    /// <summary>
    /// entryIDStore is ignored because there is only the one store, while Outlook uses it to choose
    /// the store.
    /// </summary>
    public MAPIFolder GetFolderFromID(string entryIDFolder, object entryIDStore = null) =>
        Root.Tree().FirstOrDefault(f => f.EntryID == entryIDFolder) ?? throw Ids.NotFound();

    internal Mail Find(string entryID) =>
        string.IsNullOrEmpty(entryID) ? null : Root.Tree().SelectMany(f => f.Mails).FirstOrDefault(m => m.EntryID == entryID);
}

public class MailFolder : Folder
{
    readonly OutlookApp app;
    readonly object parent;
    internal readonly List<Mail> mails = new();
    readonly ItemList items;

    internal MailFolder(OutlookApp app, object parent, string name, MailFolder parentFolder)
    {
        this.app = app;
        this.parent = parent;
        Name = name;
        EntryID = Ids.New();
        FolderPath = (parentFolder == null ? @"\\" : parentFolder.FolderPath + @"\") + name;
        Subfolders = new FolderList(this, new List<MailFolder>());
        items = new ItemList(this, mails);
    }

    public string Name { get; }
    public string EntryID { get; }
    public string StoreID => app.Session.StoreID;
    public string FolderPath { get; }
    /// <summary>The parent folder; the namespace for the mailbox root.</summary>
    public object Parent => parent;
    public OlItemType DefaultItemType => OlItemType.olMailItem;
    public Items Items => items;
    public Folders Folders => Subfolders;
    public FolderList Subfolders { get; }
    public IReadOnlyList<Mail> Mails => mails;
    internal OutlookApp App => app;

    public override string ToString() => FolderPath;

    internal IEnumerable<MailFolder> Tree() => new[] { this }.Concat(Subfolders.List.SelectMany(f => f.Tree()));

    internal void AddItem(Mail mail)
    {
        mail.Folder = this;
        mail.EntryID ??= Ids.New();
        mails.Add(mail);
        app.Dispatch(() => items.RaiseAdd(mail));
    }

    internal void RemoveItem(Mail mail)
    {
        mails.Remove(mail);
        mail.Folder = null;
        app.Dispatch(items.RaiseRemove);
    }

    internal void Changed(Mail mail) => app.Dispatch(() => items.RaiseChange(mail));
}

public class FolderList : Folders
{
    readonly MailFolder owner;
    internal readonly List<MailFolder> List;

    internal FolderList(MailFolder owner, List<MailFolder> list) { this.owner = owner; List = list; }

    public int Count => List.Count;
    public MAPIFolder Item(object index) => Ids.At(List, index, f => f.Name) ?? throw Ids.NotFound();
    [System.Runtime.CompilerServices.IndexerName("Index")] public MAPIFolder this[object index] => Item(index);
    public IEnumerator GetEnumerator() => List.GetEnumerator();

    /// <summary>A new mail folder under the owner; a COMException when the name is taken.</summary>
    public MAPIFolder Add(string name, object type = null) => Add(name);

    public MailFolder Add(string name)
    {
        if (owner == null || List.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new COMException("Cannot create the folder.", unchecked((int)0x80040604));
        var folder = new MailFolder(owner.App, owner, name, owner);
        List.Add(folder);
        return folder;
    }
}

// A folder's items (with its events), or an explorer's selection.
public class ItemList : Items, Selection
{
    readonly MailFolder folder;
    readonly List<Mail> list;

    internal ItemList(MailFolder folder, IEnumerable<Mail> mails)
    {
        this.folder = folder;
        list = mails as List<Mail> ?? mails.ToList();
    }

    public int Count => list.Count;
    /// <summary>
    /// No name function is passed, so a string index is never matched and throws, while Outlook's
    /// Items.Item matches a string against each item's default property, which for mail is the
    /// subject.
    /// </summary>
    public object Item(object index) => Ids.At(list, index, null) ?? throw Ids.NotFound();
    [System.Runtime.CompilerServices.IndexerName("Index")] public object this[object index] => Item(index);
    public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();

    /// <summary>A new mail item; it is in no folder until saved (then in Drafts) or sent.</summary>
    public object Add(object type = null) => new Mail(folder.App);

    public event ItemEventHandler ItemAdd;
    public event ItemEventHandler ItemChange;
    public event Action ItemRemove;

    internal void RaiseAdd(Mail mail) => ItemAdd?.Invoke(mail);
    internal void RaiseChange(Mail mail) => ItemChange?.Invoke(mail);
    internal void RaiseRemove() => ItemRemove?.Invoke();
}

static class Ids
{
    internal static string New() => "00000000" + Guid.NewGuid().ToString("N").ToUpperInvariant();

    internal static COMException NotFound() =>
        new("The attempted operation failed. An object could not be found.", unchecked((int)0x8004010F));

    // Outlook collections: 1-based position, or a name (case-insensitive) when names are given.
    internal static T At<T>(IList<T> list, object index, Func<T, string> name) where T : class =>
        index switch
        {
            int i when i >= 1 && i <= list.Count => list[i - 1],
            string s when name != null => list.FirstOrDefault(x => string.Equals(name(x), s, StringComparison.OrdinalIgnoreCase)),
            _ => null,
        };
}
