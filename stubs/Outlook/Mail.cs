// Stand-in for Outlook's mail items, their recipients, address entries and user properties, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Outlook.InMemory;

public class Mail : MailItem
{
    readonly OutlookApp app;

    public Mail(OutlookApp app) => this.app = app;

    /// <summary>Given when the item first lands in a folder; it stays the same when the item moves.</summary>
    public string EntryID { get; internal set; }
    public MailFolder Folder { get; internal set; }
    public OlObjectClass Class => OlObjectClass.olMail;
    public object Parent => Folder;
    public string Subject { get; set; }
    public string Body { get; set; } = "";
    public bool UnRead { get; set; }
    public bool Sent { get; internal set; }
    public DateTime? SentOn { get; set; }
    public DateTime? ReceivedTime { get; set; }
    public Person From { get; set; }
    public string ReceivedByName { get; set; } = "";
    public PersonList Recipients { get; } = new();
    public PropertyList UserProperties { get; } = new();
    public string To => Recipients.Count == 0 ? null : string.Join("; ", Recipients.List.Select(r => r.Name));
    public string SenderName => From?.Name ?? "";
    public string SenderEmailAddress => From?.Address ?? "";
    public AddressEntry Sender => From;
    public object MAPIOBJECT => null;
    Recipients _MailItem.Recipients => Recipients;
    UserProperties _MailItem.UserProperties => UserProperties;

    /// <summary>Saves: an item in no folder goes to Drafts (ItemAdd there), else ItemChange in its folder.</summary>
    public void Save()
    {
        if (Folder == null) app.Drafts.AddItem(this);
        else Folder.Changed(this);
    }

    /// <summary>Writes the message to the file as plain text: headers, user properties, body.</summary>
    public void SaveAs(string path, object type = null)
    {
        var text = new StringBuilder()
            .AppendLine($"From: {From}")
            .AppendLine($"To: {string.Join("; ", Recipients.List)}")
            .AppendLine($"Subject: {Subject}")
            .AppendLine($"Date: {(SentOn ?? ReceivedTime ?? DateTime.Now).ToUniversalTime():R}");
        foreach (var p in UserProperties.List) text.AppendLine($"X-{p.Name}: {p.Value}");
        File.WriteAllText(path, text.AppendLine().Append(Body).ToString());
    }

    /// <summary>Closes the item's inspectors, saving first for olSave.</summary>
    public void Close(OlInspectorClose saveMode)
    {
        if (saveMode == OlInspectorClose.olSave) Save();
        app.CloseInspectors(this);
    }

    /// <summary>Moves the item into the folder (ItemRemove in the old one, ItemAdd in the new one) and returns it.</summary>
    public object Move(MAPIFolder destFldr)
    {
        Folder?.RemoveItem(this);
        ((MailFolder)destFldr).AddItem(this);
        return this;
    }

    /// <summary>Moves the item to Deleted Items; there already, removes it for good.</summary>
    public void Delete()
    {
        if (Folder == app.DeletedItems) Folder.RemoveItem(this);
        else Move(app.DeletedItems);
    }

    public override string ToString() => $"{EntryID} \"{Subject}\"";
}

// A recipient or sender; its address entry is itself (SMTP).
public class Person : Recipient, AddressEntry
{
    public Person(string name, string address) { Name = name; Address = address; }
    public string Name { get; }
    public string Address { get; }
    public string Type => "SMTP";
    public AddressEntry AddressEntry => this;
    public override string ToString() => $"{Name} <{Address}>";
}

public class PersonList : Recipients
{
    internal readonly List<Person> List = new();
    public int Count => List.Count;
    public Recipient Item(object index) => Ids.At(List, index, p => p.Name) ?? throw Ids.NotFound();
    [System.Runtime.CompilerServices.IndexerName("Index")] public Recipient this[object index] => Item(index);
    public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    public void Add(Person person) => List.Add(person);
}

public class PropertyList : UserProperties
{
    internal readonly List<Property> List = new();
    public int Count => List.Count;
    public UserProperty Item(object index) => Ids.At(List, index, p => p.Name);
    public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

    public UserProperty Add(string name, OlUserPropertyType type, object addToFolderFields = null, object displayFormat = null)
    {
        if (Item(name) != null) throw new COMException($"The property \"{name}\" already exists.");
        var property = Property.Create(name);
        List.Add(property);
        return property;
    }
}

/// <summary>
/// A user property. The add-in reads and writes the property's flags late-bound under the name
/// "[DispID=107]"; a managed type answers that name only with a property so named, which C# can't
/// declare, so each instance is of a subtype emitted at run time that adds it.
/// </summary>
public class Property : UserProperty
{
    static Type withDispId107;
    long flags;

    public Property(string name) => Name = name;
    public string Name { get; }
    public object Value { get; set; }

    protected object GetFlags() => flags;
    protected void SetFlags(object value) => flags = Convert.ToInt64(value);

    internal static Property Create(string name)
    {
        withDispId107 ??= EmitSubtype();
        return (Property)Activator.CreateInstance(withDispId107, name);
    }

    static Type EmitSubtype()
    {
        var module = AppDomain.CurrentDomain
            .DefineDynamicAssembly(new AssemblyName("Microsoft.Office.Interop.Outlook.Dispatch"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("Dispatch");
        var type = module.DefineType(typeof(Property).FullName + "WithDispId", TypeAttributes.Public | TypeAttributes.Class, typeof(Property));
        var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(string) });
        var il = ctor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, typeof(Property).GetConstructor(new[] { typeof(string) }));
        il.Emit(OpCodes.Ret);

        const string name = "[DispID=107]";
        const MethodAttributes accessor = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig;
        var property = type.DefineProperty(name, PropertyAttributes.None, typeof(object), null);
        var get = type.DefineMethod("get_" + name, accessor, typeof(object), Type.EmptyTypes);
        il = get.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(Property).GetMethod(nameof(GetFlags), BindingFlags.Instance | BindingFlags.NonPublic));
        il.Emit(OpCodes.Ret);
        var set = type.DefineMethod("set_" + name, accessor, null, new[] { typeof(object) });
        il = set.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, typeof(Property).GetMethod(nameof(SetFlags), BindingFlags.Instance | BindingFlags.NonPublic));
        il.Emit(OpCodes.Ret);
        property.SetGetMethod(get);
        property.SetSetMethod(set);
        return type.CreateType();
    }
}
