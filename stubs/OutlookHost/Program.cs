// Stand-in for Outlook hosting the add-in, and no more: it starts the in-memory Outlook (stubs/Outlook) with one
// mailbox, loads GalsaLia.EmailManager's AddinModule through the Add-in Express stand-in (in the add-in AppDomain
// whose configuration file is GalsaLia.EmailManager.dll.config beside this exe), runs the WinForms message loop
// that the add-in's timers need, and takes typed commands on stdin as an Outlook user acts (`help` lists them).
// Outlook's item and new-mail events are posted to the message loop, as Outlook raises them after the change.
// Task dialogs are answered by `answer` (default: each dialog's default button; "all" ticks "Do this for all"), message
// boxes by their first button, the hub's filing window by `hub` (default: Skip), and the options dialog is filled in
// and closed by the `settings`/`options` command. Mono has no WPF: the WPF stand-in (stubs/Wpf) is installed first, or
// the add-in's methods that name its WPF windows can't even be compiled (hub and cloud sign-in among them). The tests
// drive the same Host class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using GalsaLia.EmailManager;
using GalsaLia.EmailManager.Features.DramevexAddDetails;
using Microsoft.Office.Interop.Outlook.InMemory;
using Microsoft.Samples;
using Microsoft.Win32;

namespace OutlookHost;

public static class Program
{
    public static string ConfigFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalsaLia.EmailManager.dll.config");

    public static int Main(string[] args) => ADXLoader.RunInAddinDomain(ConfigFile, HostMain, args);

    static int HostMain(string[] args)
    {
        var host = new Host();
        host.Post(() =>
        {
            host.Load();
            Console.WriteLine("Outlook is running with GalsaLia Email Manager; type help for the commands.");
            new Thread(() =>
            {
                string line;
                while (!host.HasQuit && (line = Console.ReadLine()) != null)
                    host.Invoke(() => Console.Write(host.Execute(line)));
                host.Invoke(() => { if (!host.HasQuit) host.Execute("quit"); Application.ExitThread(); });
            }) { IsBackground = true }.Start();
        });
        Application.Run();
        return 0;
    }
}

/// <summary>Outlook with the add-in loaded, on the thread that made it (which must run or pump the message loop).</summary>
public sealed class Host
{
    const string PendingKey = @"Software\ixsalia\GalsaLia Email Manager\";
    readonly Control ui = new();
    readonly Queue<string> hubChoices = new();
    int? answer;
    bool all;
    int printed;

    public Host(string userName = "Test User", string userAddress = "test.user@example.com")
    {
        System.Windows.StandIn.Install(); // before any method that names a WPF type is compiled
        ui.CreateControl();
        _ = ui.Handle; // also installs the WinForms synchronization context the add-in's awaits return to
        App = new OutlookApp(userName, userAddress) { Dispatch = a => ui.BeginInvoke(a) };
        TaskDialog.Answer = d =>
        {
            var button = answer ?? d.DefaultButton;
            var check = all && !string.IsNullOrEmpty(d.VerificationText);
            Dialogs.Add($"dialog: {d.MainInstruction} | {d.Content?.Trim()} [{string.Join(", ", d.Buttons.Select(b => b.ButtonText.Replace("&", "")))}] -> {button}{(check ? " all" : "")}");
            return (button, check);
        };
        // A message box (Mono's MessageBoxForm, shown modal) is answered with its first button (OK, Yes) and noted.
        var boxes = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        boxes.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
            {
                object Field(string name) => box.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                Dialogs.Add($"message: {box.Text} | {Field("msgbox_text")}");
                ((Button[])Field("buttons"))[0].PerformClick();
            }
        };
        var hubUser = new System.Windows.Forms.Timer { Interval = 50 };
        hubUser.Tick += (_, _) => AtHubWindow();
        hubUser.Start();
    }

    public OutlookApp App { get; }
    public ADXAddinModule Module { get; private set; }
    public bool HasQuit { get; private set; }
    /// <summary>The task dialogs (with their buttons) and message boxes the add-in showed, as answered; each command's output starts with the new ones.</summary>
    public List<string> Dialogs { get; } = new();
    /// <summary>The view models of the hub's filing windows that waited for the user.</summary>
    public List<DramevexAddDetailsViewModel> HubWindows { get; } = new();

    public void Load() => Module = ADXLoader.Load(typeof(AddinModule), App);
    public void Post(Action action) => ui.BeginInvoke(action);
    public void Invoke(Action action) => ui.Invoke(action);

    /// <summary>Runs the message loop on this thread until <paramref name="until"/> holds or the time is up.</summary>
    public bool Pump(Func<bool> until, int milliseconds = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            Application.DoEvents();
            if (until()) return true;
            if (watch.ElapsedMilliseconds > milliseconds) return false;
            Thread.Sleep(20);
        }
    }

    public IEnumerable<ADXControl> Controls => Module.GetContainer().Components.OfType<ADXControl>();

    /// <summary>The add-in's control with this caption (ignoring '&amp;'), in the given ribbon when one is named.</summary>
    public ADXControl Control(string caption, ADXRibbons? ribbons = null) => Controls.First(c =>
        string.Equals(c.Caption?.Replace("&", ""), caption, StringComparison.OrdinalIgnoreCase)
        && (ribbons == null || (c as ADXRibbonControl)?.Ribbons == ribbons));

    public MailFolder Folder(string path) => path.Equals("Inbox", StringComparison.OrdinalIgnoreCase) ? App.Inbox
        : App.FindFolder(path) ?? throw new ArgumentException("No folder " + path);

    public MailFolder CurrentFolder => (MailFolder)App.Explorer.CurrentFolder;
    public Mail Item(string number) => CurrentFolder.Mails[int.Parse(number) - 1];

    static Person Person(string address) => new(address.Split('@')[0], address);

    public string Execute(string line)
    {
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        var rest = string.Join(" ", words.Skip(1));
        var output = new StringBuilder();
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "receive": App.Receive(App.CreateMail(string.Join(" ", words.Skip(2)), "", Person(words[1]))); break;
                case "send": output.AppendLine(App.Send(App.CreateMail(string.Join(" ", words.Skip(2)), "", null, Person(words[1]))) ? "sent" : "send cancelled"); break;
                case "list": List(output, words.Length > 1 ? Folder(rest) : null); break;
                case "folder": App.Explorer.CurrentFolder = Folder(rest); break;
                case "select": App.Explorer.Select(words.Skip(1).Select(Item).ToArray()); break;
                case "open": App.OpenInspector(Item(words[1])); break;
                case "delete": Item(words[1]).Delete(); break;
                case "move": Item(words[1]).Move(Folder(string.Join(" ", words.Skip(2)))); break;
                case "add": output.AppendLine(Add(rest) ? "clicked" : "not available"); break;
                case "settings": output.AppendLine(Options(() => ((ADXBackstageRegularButton)Control("Settings")).PerformClick(App.Explorer), words.Skip(1))); break;
                case "options": output.AppendLine(Options(() => ((ADXCommandBarButton)Control("Email Manager Options")).PerformClick(), words.Skip(1))); break;
                case "menu": output.AppendLine(((ADXCommandBarButton)Controls.First(c => c.Caption == rest && c.Parent is ADXCommandBarPopup)).PerformClick() ? "clicked" : "not available"); break;
                case "controls":
                    foreach (var c in Controls.Where(c => c.Caption != null))
                        output.AppendLine($"{c.Caption.Replace("&", "")} [{c.GetType().Name}] {(c.IsAvailable ? "available" : "unavailable")}");
                    break;
                case "answer": answer = words[1] == "default" ? null : int.Parse(words[1]); all = words.Contains("all"); break;
                case "hub": hubChoices.Enqueue(rest); break;
                case "pending":
                    using (var key = Registry.CurrentUser.OpenSubKey(PendingKey))
                        foreach (var name in key?.GetSubKeyNames() ?? new string[0])
                            using (var entry = key.OpenSubKey(name))
                                output.AppendLine(name + ": " + string.Join(", ", entry.GetValueNames().Select(v => $"{v}={entry.GetValue(v)}")));
                    break;
                case "wait": Pump(() => false, int.Parse(words[1])); break;
                case "quit": App.Quit(); HasQuit = true; break;
                case "help": output.AppendLine(Help); break;
                default: output.AppendLine("unknown command; type help"); break;
            }
        }
        catch (Exception e)
        {
            output.AppendLine("error: " + e.Message);
        }
        var dialogs = string.Concat(Dialogs.Skip(printed).Select(d => d + Environment.NewLine));
        printed = Dialogs.Count;
        return dialogs + output;
    }

    /// <summary>Clicks the explorer ribbon, toolbar or menu Add for the selection, or the inspector Add for the active inspector.</summary>
    public bool Add(string where) => where switch
    {
        "ribbon" => ((ADXRibbonButton)Control("Add", ADXRibbons.msrOutlookExplorer)).PerformClick(App.Explorer),
        "toolbar" => Controls.OfType<ADXCommandBarButton>().First(b => b.Parent is ADXOlExplorerCommandBar).PerformClick(),
        "menu" => Controls.OfType<ADXCommandBarButton>().First(b => b.Parent is ADXCommandBarPopup).PerformClick(),
        "inspector" => ((ADXRibbonButton)Control("Add", ADXRibbons.msrOutlookMailRead)).PerformClick(App.ActiveInspector()),
        _ => throw new ArgumentException("add ribbon|toolbar|menu|inspector"),
    };

    /// <summary>
    /// Clicks a control that opens the options dialog, sets its controls while it is open (name=value: a check box
    /// true/false, a number box a number, a radio group the chosen suffix, e.g. rgSending=2) and presses OK, or
    /// Cancel when "cancel" is among the values, or Sign Out (confirmed) when "signout" is. Returns the dialog's values as
    /// it opened, and the Account page's user when that page shows.
    /// </summary>
    public string Options(Func<bool> click, IEnumerable<string> values)
    {
        var shown = "options dialog did not open";
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "TfOptions" && f.Visible);
            if (form == null) return;
            timer.Stop();
            Control Find(string name) => form.Controls.Find(name, true).Single();
            shown = string.Join(" ", new[] { "rgDeleting", "rgSending", "rgSendMethod" }
                    .Select(g => g + "=" + Find(g).Controls.OfType<RadioButton>().First(r => r.Checked).Name.Substring(g.Length))
                .Concat(new[] { "cOfflinePrompt", "cDisableEM", "cInspector", "cDialog", "cMDaemon", "ScanSentEmailCheckbox" }.Select(n => n + "=" + ((CheckBox)Find(n)).Checked))
                .Concat(new[] { "MDaemonDelay=" + ((NumericUpDown)Find("MDaemonDelay")).Value }));
            if (Find("atsAccount").Parent == Find("panelBase")) shown += " | " + Find("lblDramevexUsername").Text; // the Account page, shown first
            foreach (var pair in values.Where(v => v.Contains('=')).Select(v => v.Split('=')))
            {
                switch (Find(pair[0]))
                {
                    case CheckBox box: box.Checked = bool.Parse(pair[1]); break;
                    case NumericUpDown number: number.Value = decimal.Parse(pair[1]); break;
                    case GroupBox group: ((RadioButton)group.Controls[pair[0] + pair[1]]).Checked = true; break;
                }
            }
            if (values.Contains("signout")) AnswerYes("Sign Out");
            ((Button)Find(values.Contains("signout") ? "btnSignOut" : values.Contains("cancel") ? "btnCancel" : "btnOk")).PerformClick();
        };
        timer.Start();
        var clicked = click();
        timer.Dispose();
        return clicked ? shown : "not available";
    }

    // The user at the hub's filing window (DramevexAddWindow, an empty dialog through the WPF stand-in): once it waits
    // (clients loaded, not saving), the next queued choice acts on its view model as the window's buttons do.
    void AtHubWindow()
    {
        var window = Application.OpenForms.OfType<DramevexAddWindow>().FirstOrDefault(w => w.Visible);
        if (window == null) return;
        var control = (System.Windows.FrameworkElement)typeof(DramevexAddWindow).GetField("_control", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(window);
        if (!(control.DataContext is DramevexAddDetailsViewModel model) || model.IsLoading || model.SaveCommand.IsExecuting) return;
        if (!HubWindows.Contains(model)) HubWindows.Add(model);
        var choice = hubChoices.Count > 0 ? hubChoices.Dequeue() : "skip";
        Dialogs.Add($"hub: {model.Details.Subject} | {string.Join(", ", model.DramevexDestinations.Select(c => c.EntityName))} -> {choice}");
        switch (choice.Split(' ')[0])
        {
            case "add":
                model.SelectedDramevexClient = model.DramevexDestinations.FirstOrDefault(c => c.EntityName == choice.Substring(4));
                model.SaveCommand.Execute(null);
                break;
            case "profile": model.SendToDramevexCommand.Execute(null); break;
            case "skipall": model.SkipAllCommand.Execute(null); break;
            case "return": model.ReturnCommand.Execute(null); break;
            default: model.SkipCommand.Execute(null); break;
        }
    }

    // Answers Yes to the next message box with this caption when it opens.
    void AnswerYes(string caption)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == caption);
            if (box == null) return;
            timer.Dispose();
            Dialogs.Add($"message: {caption} -> Yes");
            box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick();
        };
        timer.Start();
    }

    void List(StringBuilder output, MailFolder folder)
    {
        if (folder == null)
        {
            void Tree(MailFolder f, string indent)
            {
                output.AppendLine($"{indent}{f.Name} ({f.Mails.Count})");
                foreach (MailFolder sub in f.Subfolders) Tree(sub, indent + "  ");
            }
            Tree(App.Root, "");
            return;
        }
        var n = 0;
        foreach (var mail in folder.Mails)
            output.AppendLine($"{++n}. {mail.Subject} | from {mail.From} | "
                + string.Join(", ", mail.UserProperties.Cast<Microsoft.Office.Interop.Outlook.UserProperty>().Select(p => $"{p.Name}={p.Value}")));
    }

    const string Help = @"receive <from-address> <subject>   a mail arrives in the Inbox
send <to-address> <subject>        send a new mail
list [folder]                      the folder tree, or a folder's items with their user properties
folder <folder>                    switch the explorer to the folder (Inbox, GalsaLia/Received Email, ...)
select <n> [n ...]                 select items of the current folder (numbers as list shows them)
add ribbon|toolbar|menu            click the explorer Add for the selection
open <n>                           open an item of the current folder in an inspector
add inspector                      click the Add of the active inspector
delete <n> / move <n> <folder>     delete or move an item of the current folder
settings [name=value ...] [cancel] click Backstage Settings; set the options dialog's controls; OK (or Cancel)
options [name=value ...] [cancel]  the same through the menu's Email Manager Options
settings signout / options signout the Account page's Sign Out (hub), confirmed
menu <caption>                     click a menu item: Outlook Today, GalsaLia Folder, Received Email, Sent Email
controls                           the add-in's controls and whether they can be clicked
answer <button id>|default [all]   how task dialogs are answered from now on (e.g. 100 Yes, 101 No; all: Do this for all)
hub <choice>                       queue what the user does at the next hub filing window: add <client>,
                                   profile, skip, skipall or return (none queued: skip)
pending                            the entries waiting for GalsaLia in the registry
wait <ms>                          let the message loop run (timers)
quit                               Outlook closes";
}
