// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook) as the add-in names it:
// the interfaces and members the add-in calls, the enums with Outlook's values, and the events the
// Add-in Express stand-in hooks. The in-memory implementation is in the InMemory namespace.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Outlook;

public enum OlDefaultFolders
{
    olFolderDeletedItems = 3,
    olFolderOutbox = 4,
    olFolderSentMail = 5,
    olFolderInbox = 6,
    olFolderDrafts = 16,
}

public enum OlItemType { olMailItem = 0 }

public enum OlObjectClass { olMail = 43, olTaskRequest = 49, olMeetingRequest = 53 }

public enum OlUserPropertyType { olText = 1 }

public enum OlSaveAsType { olTXT = 0, olMSG = 3, olMSGUnicode = 9 }

public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }

public delegate void ItemEventHandler(object item);
public delegate void ItemSendEventHandler(object item, ref bool cancel);
public delegate void NewMailExEventHandler(string entryIDCollection);
public delegate void ExplorerEventHandler(Explorer explorer);
public delegate void InspectorEventHandler(Inspector inspector);

public interface _Application
{
    string Version { get; }
    NameSpace Session { get; }
    Explorers Explorers { get; }
    Inspectors Inspectors { get; }
    NameSpace GetNamespace(string type);
    Explorer ActiveExplorer();
    Inspector ActiveInspector();
    object ActiveWindow();
}

// The events are Outlook's (ItemSend, NewMailEx, Quit) plus the explorer and inspector events
// gathered on the application, as the Add-in Express stand-in hooks them.
public interface Application : _Application
{
    event ItemSendEventHandler ItemSend;
    event NewMailExEventHandler NewMailEx;
    /// <summary>
    /// In Outlook's interop this Quit event clashes with the _Application.Quit method and is
    /// reached through ApplicationEvents_11_Event; this stub's _Application has no Quit method, so
    /// the event sits on Application itself.
    /// </summary>
    event System.Action Quit;
    event ExplorerEventHandler ExplorerFolderSwitch;
    event InspectorEventHandler InspectorActivate;
}

public interface _NameSpace
{
    Recipient CurrentUser { get; }
    Folders Folders { get; }
    MAPIFolder GetDefaultFolder(OlDefaultFolders folderType);
    object GetItemFromID(string entryIDItem, object entryIDStore = null);
    MAPIFolder GetFolderFromID(string entryIDFolder, object entryIDStore = null);
}

public interface NameSpace : _NameSpace { }

public interface MAPIFolder
{
    string Name { get; }
    string EntryID { get; }
    string StoreID { get; }
    string FolderPath { get; }
    object Parent { get; }
    OlItemType DefaultItemType { get; }
    Items Items { get; }
    Folders Folders { get; }
}

public interface Folder : MAPIFolder { }

public interface Folders : IEnumerable
{
    int Count { get; }
    MAPIFolder Item(object index);
    [IndexerName("Index")] MAPIFolder this[object index] { get; }
    MAPIFolder Add(string name, object type = null);
}

public interface Items : IEnumerable
{
    int Count { get; }
    object Item(object index);
    [IndexerName("Index")] object this[object index] { get; }
    object Add(object type = null);
    event ItemEventHandler ItemAdd;
    event ItemEventHandler ItemChange;
    event System.Action ItemRemove;
}

public interface _MailItem
{
    string EntryID { get; }
    OlObjectClass Class { get; }
    object Parent { get; }
    string Subject { get; set; }
    string Body { get; set; }
    string To { get; }
    bool UnRead { get; set; }
    bool Sent { get; }
    string SenderName { get; }
    string SenderEmailAddress { get; }
    AddressEntry Sender { get; }
    string ReceivedByName { get; }
    Recipients Recipients { get; }
    UserProperties UserProperties { get; }
    object MAPIOBJECT { get; }
    void Save();
    void SaveAs(string path, object type = null);
    void Close(OlInspectorClose saveMode);
    object Move(MAPIFolder destFldr);
}

public interface MailItem : _MailItem { }

public interface Recipients : IEnumerable
{
    int Count { get; }
    Recipient Item(object index);
    [IndexerName("Index")] Recipient this[object index] { get; }
}

public interface Recipient
{
    string Name { get; }
    string Address { get; }
    AddressEntry AddressEntry { get; }
}

public interface AddressEntry
{
    string Name { get; }
    string Address { get; }
    string Type { get; }
}

public interface UserProperties : IEnumerable
{
    int Count { get; }
    // By name: null when the item has no such property.
    UserProperty Item(object index);
    UserProperty Add(string name, OlUserPropertyType type, object addToFolderFields = null, object displayFormat = null);
}

public interface UserProperty
{
    string Name { get; }
    object Value { get; set; }
}

public interface _Explorer
{
    MAPIFolder CurrentFolder { get; set; }
    Selection Selection { get; }
    void Display();
    void Activate();
}

public interface Explorer : _Explorer { }

/// <summary>
/// Count only: Outlook's Explorers can also be enumerated and has Item, Add and a NewExplorer
/// event.
/// </summary>
public interface Explorers { int Count { get; } }

public interface _Inspector
{
    object CurrentItem { get; }
    void Activate();
}

public interface Inspector : _Inspector { }

/// <summary>
/// Count only, unlike Outlook's Inspectors, which also has Item, Add and a NewInspector event.
/// </summary>
public interface Inspectors { int Count { get; } }

public interface Selection : IEnumerable
{
    int Count { get; }
    object Item(object index);
}
