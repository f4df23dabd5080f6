/*
 * Runs the on-premise add-in inside an Outlook host and checks what it does with folders,
 * settings, filing, sending, deleting and errors. Each test hands a body to Addin.Run, which
 * rewrites the add-in's configuration to a fresh loopback port and then runs the body by name in
 * the add-in domain through ADXLoader. Inside the body, Addin.Start starts a ServiceHost that
 * counts update-feed reads, registers or unregisters the external program, clears its pending
 * registry entries, builds the Host and loads the add-in. Bodies drive the host with text commands
 * and check filing through AssertFiled, which waits for the folder, the registry entries and the
 * program's answers file. After each body, InDomain fails the test on any error dialog, quits the
 * host if it is still running and disposes the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Linq;
using AddinExpress.MSO;
using GalsaLia.EmailManager;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Outlook.InMemory;
using Microsoft.Win32;
using OutlookHost;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace GalsaLia.Tests;

// The on-premise add-in (useCloud and useHub false) as the host stand-in drives it. Each test body runs in an
// add-in AppDomain of its own (the add-in keeps its settings and Outlook in static state); the bodies are lambdas
// that capture nothing, run by name there. One at a time: GalsaLia's registration and pending entries are the
// user's registry.
[CollectionDefinition("addin", DisableParallelization = true)]
public class AddinCollection { }

[Collection("addin")]
public class AddinTests
{
    [Fact]
    public void StartupCreatesTheGalsaLiaFoldersAndSettingsMessageOnce() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // Disposing the module and loading again on the same host checks that a second start
        // reuses the folders and the settings message instead of making new ones.
        host.Module.Dispose();
        host.Load(); // a second start on the same mailbox

        // Single throws when there are zero or two such folders, so a duplicate made by the second
        // start fails here.
        var galsaLia = host.App.Root.Subfolders.Cast<MailFolder>().Single(f => f.Name == "GalsaLia");
        Assert.Equal(new[] { "Received Email", "Sent Email" }, galsaLia.Subfolders.Cast<MailFolder>().Select(f => f.Name));
        Assert.Equal("GalsaLia Email Manager Settings Message", galsaLia.Mails.Single().Subject);
        Assert.Empty(host.App.Drafts.Mails);
        // The version caption must begin with at least a major and a minor number.
        Assert.Matches(@"^Version: \d+\.\d+", host.Controls.Single(c => c.Caption?.StartsWith("Version:") == true).Caption);
        Assert.False(host.Control("Received Email").IsAvailable); // the menu waits for the first folder switch
        host.Execute("folder Inbox");
        Assert.True(host.Control("Received Email").IsAvailable); // menu enabled: the Inbox is current
        // UpdateFeedReads is counted by the route that Start maps, so it counts only this test's
        // server.
        Assert.Equal(2, Addin.UpdateFeedReads); // the feature flags, once per start: Local skips the update check
    });

    [Fact]
    public void StartupDownloadsAndStartsTheNewerInstallerWhenNotLocal() => Addin.Run(() =>
    {
        // Reads TempInstallPath from the INI file beside the program. The installer's marker file
        // is expected in that directory.
        var ini = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(GalsaLia.Stub.Program).Assembly.Location), "GALSALIA.INI"));
        var installed = Path.Combine(ini.Single(l => l.StartsWith("TempInstallPath=")).Substring("TempInstallPath=".Length), "installed.txt");
        // Deleting the marker first keeps a file left by an earlier run from satisfying the wait.
        File.Delete(installed);
        var host = Addin.Start();
        Assert.True(host.Pump(() => File.Exists(installed), 20000), "no installer was started in the temp install path");
        Assert.Equal("/quiet", File.ReadAllText(installed).Trim()); // the Beta track's runParams
        Assert.Equal(2, Addin.UpdateFeedReads);
        Assert.True(host.Control("Received Email").IsAvailable);
    }, environment: "Test", track: "Beta");

    [Fact]
    public void StartupDisablesTheManagerWhenGalsaLiaIsNotInstalled() => Addin.Run(() =>
    {
        // installed: false makes Start run the program with --unregister before the add-in loads.
        var host = Addin.Start(installed: false);
        Assert.False(host.Add("ribbon"));
        Assert.False(host.Add("toolbar"));
        Assert.False(host.Control("Received Email").IsAvailable);
        Assert.Null(host.App.FindFolder("GalsaLia"));
    });

    [Fact]
    public void StartupReadsTheDisableOptionFromTheSettingsMessage() => Addin.Run(() =>
    {
        // before runs against the mailbox ahead of the add-in, so the settings message with
        // HNDisable "True" is already in place when the add-in starts.
        var host = Addin.Start(before: app =>
        {
            var settings = app.CreateMail("GalsaLia Email Manager Settings Message", "", null);
            settings.UserProperties.Add("HNDisable", OlUserPropertyType.olText).Value = "True";
            settings.Move(app.Root.Subfolders.Add("GalsaLia"));
        });
        Assert.False(host.Add("ribbon"));
        Assert.False(host.Add("menu"));
        // The read-inspector ribbon group is hidden as well as the add buttons.
        Assert.False(host.Control("GalsaLia", ADXRibbons.msrOutlookMailRead).Visible);
    });

    /// <summary>
    /// The theory runs once per button location. The value reaches the body as where through the
    /// Action&lt;string&gt; overload of Run, which passes it into the domain as a string.
    /// </summary>
    [Theory]
    [InlineData("ribbon")]
    [InlineData("toolbar")]
    [InlineData("menu")]
    public void AddsTheSelectedEmails(string button) => Addin.Run(where =>
    {
        var host = Addin.Start();
        host.Execute("receive ann@example.com First");
        host.Execute("receive bob@example.com Second");
        // Selecting by index needs both mails in the Inbox, so the test waits for them first.
        host.Pump(() => host.App.Inbox.Mails.Count == 2);
        host.Execute("select 1 2");
        Assert.True(host.Add(where));
        Addin.AssertFiled(host, "GalsaLia/Received Email", "First", "Second");
    }, button);

    [Fact]
    public void AddsTheOpenEmail() => Addin.Run(() =>
    {
        var host = Addin.Start();
        host.Execute("receive ann@example.com Opened");
        host.Execute("open 1");
        Assert.True(host.Add("inspector"));
        Addin.AssertFiled(host, "GalsaLia/Received Email", "Opened");
        Assert.Single(host.App.OpenInspectors); // added from its own window, which stays open
    });

    [Fact]
    public void AddsWithTheOriginalMethodAndTakesInTheAnswerGivenAfterTheFirstLook() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // The default rgSendMethod is 0, the method AssertFiled checks. Setting 1 switches to the
        // other method, which has its own checks here.
        host.Execute("settings rgSendMethod=1");
        host.Execute("receive ann@example.com Original");
        host.Execute("select 1");
        Assert.True(host.Add("toolbar")); // GalsaLia started with /A "file"; its entry is looked at at once, before the answer
        Assert.True(host.Pump(() => host.App.FindFolder("GalsaLia/Received Email").Mails.Count == 1));
        // The filed mail's EntryID is what the program writes to filed.txt when it answers.
        var id = host.App.FindFolder("GalsaLia/Received Email").Mails.Single().EntryID;
        var answers = Path.Combine(Path.GetDirectoryName(typeof(GalsaLia.Stub.Program).Assembly.Location), "filed.txt");
        Assert.True(host.Pump(() => File.Exists(answers) && File.ReadAllText(answers).Contains(id), 20000), "GalsaLia did not answer");
        // Only the list of entries is read here: opening an entry in this domain would show the add-in its new values
        Assert.True(host.Pump(() =>
        {
            using var pending = Registry.CurrentUser.OpenSubKey(Addin.PendingKey);
            // Taken in means no entry subkeys remain under the pending key.
            return pending.GetSubKeyNames().Length == 0;
        }), "the answer was not taken in");
    });

    [Fact]
    public void AddsSentEmailToSentEmail() => Addin.Run(() =>
    {
        // With fromThisOutlook: false, the mail sits in Sent Items as if it had been sent
        // elsewhere, before the add-in starts.
        var host = Addin.Start(before: app => app.Send(app.CreateMail("Reply", "", null, new Person("ann", "ann@example.com")), fromThisOutlook: false));
        // Switching to Sent Items makes "select 1" pick that mail.
        host.Execute("folder Sent Items");
        host.Execute("select 1");
        Assert.True(host.Add("ribbon"));
        Addin.AssertFiled(host, "GalsaLia/Sent Email", "Reply");
    });

    [Fact]
    public void OptionsDialogSavesOnTheSettingsMessage() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // The settings command's output begins with the option values it found, all 0 by default,
        // before applying the new ones.
        var opened = host.Execute("settings cMDaemon=true MDaemonDelay=2500 rgSending=2");
        Assert.StartsWith("rgDeleting=0 rgSending=0 rgSendMethod=0", opened);
        host.Execute("options rgDeleting=3");

        var settings = host.App.FindFolder("GalsaLia").Mails.Single();
        // Returns null when the user property is missing.
        string Stored(string name) => (string)settings.UserProperties.Item(name)?.Value;
        // The form options map to stored properties: cMDaemon to HNMDaemon, MDaemonDelay to
        // HNMDaemonDelay, rgSending to HNSendOptions and rgDeleting to HNDeleteOptions. The tuple
        // checks all four in one assert.
        Assert.Equal(("True", "2500", "2", "3"), (Stored("HNMDaemon"), Stored("HNMDaemonDelay"), Stored("HNSendOptions"), Stored("HNDeleteOptions")));
        // The private timer field is read by reflection to check that the saved delay was applied,
        // not just stored.
        var daemonTimer = (System.Windows.Forms.Timer)typeof(AddinModule).GetField("_tMDaemon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Module);
        Assert.Equal(2500, daemonTimer.Interval); // the MDaemon delay applied
        host.Execute("settings rgSendMethod=1"); // each alone is saved too
        host.Execute("options cInspector=true");
        Assert.Equal(("1", "True"), (Stored("HNSendMethod"), Stored("HNDisableInspec")));
    });

    [Fact]
    public void MenuSwitchesToItsFolders() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // Runs a menu command and returns the path of the folder that is current afterwards.
        string Click(string caption) { host.Execute("menu " + caption); return host.CurrentFolder.FolderPath; }

        Assert.False(host.Control("Outlook Today").IsAvailable); // disabled in the module's designer code
        Assert.Equal(host.App.FindFolder("GalsaLia/Received Email").FolderPath, Click("Received Email"));
        Assert.Equal(host.App.FindFolder("GalsaLia/Sent Email").FolderPath, Click("Sent Email"));
        Assert.Equal(host.App.FindFolder("GalsaLia").FolderPath, Click("GalsaLia Folder"));
    });

    [Fact]
    public void FolderSwitchAndInspectorActivateSetTheMenuAndInspectorGroup() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // The control is looked up once, and its Visible property is read after each inspector
        // opens.
        var inspectorGroup = host.Control("GalsaLia", ADXRibbons.msrOutlookMailRead);
        host.Execute("receive ann@example.com One");
        host.Execute("receive bob@example.com Two");
        host.Pump(() => host.App.Inbox.Mails.Count == 2);
        // Moves the second mail into Received Email, so that folder has an item to open later.
        host.Execute("move 2 GalsaLia/Received Email");

        host.Execute("folder GalsaLia");
        // The menu is unavailable in the top add-in folder but available in its Received Email
        // subfolder.
        Assert.False(host.Control("Received Email").IsAvailable);
        host.Execute("folder GalsaLia/Received Email");
        Assert.True(host.Control("Received Email").IsAvailable);
        host.Execute("open 1");
        // A mail opened from the add-in's own folder hides the inspector group; one opened from
        // the Inbox shows it.
        Assert.False(inspectorGroup.Visible);
        host.Execute("folder Inbox");
        host.Execute("open 1");
        Assert.True(inspectorGroup.Visible);
    });

    [Fact]
    public void QuitShutsTheManagerDown() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // All private instance fields are collected by name so that they can be read after
        // quitting.
        var fields = typeof(AddinModule).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).ToDictionary(f => f.Name);
        host.Execute("quit");

        Assert.Null(fields["_fList"].GetValue(host.Module)); // folder events disconnected
        // The internal OutlookApplication.Current static property is read by reflection and must
        // be null after quit.
        Assert.Null(typeof(AddinModule).Assembly.GetType("GalsaLia.EmailManager.OutlookApplication").GetProperty("Current", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        var mail = host.App.Receive(host.App.CreateMail("After", "", new Person("ann", "ann@example.com")));
        // The condition is never true, so this only runs the message loop for 200 ms, long enough
        // for any NewMailEx handling to take place.
        host.Pump(() => false, 200);
        Assert.Null(mail.UserProperties.Item("HNSent")); // NewMailEx no longer marks new mail
    });

    [Fact]
    public void SendPromptsAndFilesWhenTheMailLandsInSentItems() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // The sink is installed before the sends so that their usage events are captured.
        var logged = Addin.Logged();
        // Presets the next prompt's answer. As the output shows, 100 is the first button (Yes),
        // 101 is No and 102 is Return to Message.
        host.Execute("answer 100");
        Assert.Contains("Subject: Yes [Yes, No, Return to Message] -> 100", host.Execute("send ann@example.com Yes"));
        Addin.AssertFiled(host, "GalsaLia/Sent Email", "Yes");
        var yes = host.App.FindFolder("GalsaLia/Sent Email").Mails.Single();
        Assert.Equal(("Y", "Y"), (yes.Property("HNSent"), yes.Property("HNDlg")));
        host.Execute("answer 101");
        host.Execute("send ann@example.com No");
        host.Execute("answer 102");
        Assert.EndsWith("send cancelled", host.Execute("send ann@example.com Return").Trim());
        // rgSending=2 files the sent mail without a prompt.
        host.Execute("settings rgSending=2");
        Assert.Equal("sent", host.Execute("send ann@example.com Never").Trim());
        Addin.AssertFiled(host, "GalsaLia/Sent Email", "Never");
        host.Execute("settings rgSending=3 ScanSentEmailCheckbox=false"); // else Sent Items prompts for it as sent from another device
        Assert.Equal("sent", host.Execute("send ann@example.com Disabled").Trim());
        // rgSending=0 with cDialog=true uses the old-style dialog, which fails here, as checked at
        // the end.
        host.Execute("settings rgSending=0 cDialog=true");
        Assert.Equal("sent", host.Execute("send ann@example.com Old").Trim());
        // A never-true condition runs the loop for 3000 ms, so the Sent Items timer gets to act on
        // what arrived.
        host.Pump(() => false, 3000); // past the sent items timer

        // Only the first three sends recorded a dialog. Never, Disabled and Old added none.
        Assert.Equal(3, host.Dialogs.Count);
        // Return was cancelled and never reached Sent Items; Yes and Never were moved out when
        // filed.
        Assert.Equal(new[] { "No", "Disabled", "Old" }, host.App.SentItems.Mails.Select(m => m.Subject));
        Assert.All(host.App.SentItems.Mails, m => Assert.Equal("Y", m.Property("HNDoNotFile")));
        var reported = logged.Select(e => e.RenderMessage()).Where(m => m.StartsWith("Usage event"));
        // The usage events, in order, alternate between filed and not filed.
        Assert.Equal(new[] { true, false, true, false }, reported.Select(m => m.Contains("FiledToGalsaLia: True")));
        // The old-style dialog: Mono's MessageBox looks its owner (Outlook's window handle, wrapped) up as a WinForms control, finds none
        var oldDialog = logged.Single(e => e.MessageTemplate.Text == "An error occurred in the item send handler").Exception;
        Assert.Contains("MessageBoxForm..ctor", oldDialog.StackTrace);
    });

    [Fact]
    public void DeletePromptsAfterTheDeleteTimer() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // A saved draft is deleted first; because it was never sent, deleting it raises no prompt.
        var draft = host.App.CreateMail("Draft", "", null);
        draft.Save();
        foreach (var subject in new[] { "One", "Two", "Three", "Four", "Five", "Six" })
            host.Execute("receive ann@example.com " + subject);
        host.Execute("folder Drafts");
        host.Execute("delete 1"); // never offered: not sent
        host.Execute("folder Inbox");
        host.Execute("answer 100 all");
        // Iterating the three characters just repeats the delete three times. Each time the first
        // Inbox mail goes, and the single "all" answer covers them all.
        foreach (var _ in "123") host.Execute("delete 1");
        Addin.AssertFiled(host, "GalsaLia/Received Email", "One", "Two", "Three");
        Assert.EndsWith("Subject: One [Yes, No] -> 100 all", host.Dialogs.Single()); // one prompt for the three
        // rgDeleting=2 files deleted mail without prompting; rgDeleting=3 below deletes it without
        // filing.
        host.Execute("settings rgDeleting=2");
        foreach (var _ in "45") host.Execute("delete 1");
        Addin.AssertFiled(host, "GalsaLia/Received Email", "Four", "Five");
        host.Execute("settings rgDeleting=3");
        host.Execute("delete 1");
        host.Pump(() => false, 500);

        // Only the draft and Six reach Deleted Items; One through Five were filed.
        Assert.Equal(new[] { "Draft", "Six" }, host.App.DeletedItems.Mails.Select(m => m.Subject));
        // The draft was marked HNDlg "N", while Six, deleted with filing off, has no HNDlg
        // property.
        Assert.Equal(("N", null), (draft.Property("HNDlg"), host.App.DeletedItems.Mails[1].Property("HNDlg")));
        Assert.Single(host.Dialogs);

        // A prompt that fails (the old-style dialog can't be shown here) leaves later deletions prompting.
        host.Execute("receive ann@example.com Seven");
        host.Execute("receive ann@example.com Eight");
        host.Execute("settings rgDeleting=0 cDialog=true");
        host.Execute("delete 1");
        // The failed prompt shows up as the second recorded dialog, an error one.
        Assert.True(host.Pump(() => host.Dialogs.Count == 2));
        Assert.Contains("Email Manager Error", host.Dialogs[1]);
        host.Execute("settings cDialog=false");
        host.Execute("delete 1");
        Addin.AssertFiled(host, "GalsaLia/Received Email", "Eight");
        // Cleared so that InDomain's check for error dialogs does not fail the test on the
        // expected error.
        host.Dialogs.Clear();
    });

    [Fact]
    public void MailSentFromAnotherDeviceIsPromptedInOneBatch() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // Puts a mail in Sent Items as if it had been sent from another device.
        void Send(string subject) => host.App.Send(host.App.CreateMail(subject, "", null, new Person("ann", "ann@example.com")), fromThisOutlook: false);
        host.Execute("answer 100");
        Send("First");
        Send("Second");
        Addin.AssertFiled(host, "GalsaLia/Sent Email", "First", "Second");
        // Both mails got a Yes/No prompt answered with 100.
        Assert.Equal(2, host.Dialogs.Count(d => d.EndsWith("[Yes, No] -> 100")));
        host.Execute("settings ScanSentEmailCheckbox=false");
        Send("Third");
        // With scanning off, Third is only marked HNDoNotFile "Y" and no prompt is added.
        Assert.True(host.Pump(() => host.App.SentItems.Mails.Single().Property("HNDoNotFile") == "Y"));
        Assert.Equal(2, host.Dialogs.Count);
    });

    [Fact]
    public void NewMailIsMarkedNotSent() => Addin.Run(() =>
    {
        var host = Addin.Start();
        host.Execute("receive ann@example.com New");
        Assert.True(host.Pump(() => host.App.Inbox.Mails.Single().Property("HNSent") == "N"));
    });

    [Fact]
    public void MailMovedIntoTheGalsaLiaFoldersIsFiledOnce() => Addin.Run(() =>
    {
        var host = Addin.Start();
        foreach (var subject in new[] { "One", "Two", "Three" })
            host.Execute("receive ann@example.com " + subject);
        // Lets the new-mail handling finish before the moves.
        host.Pump(() => false, 100);
        // Each move takes the first Inbox mail. Whichever of the three folders it goes to, it ends
        // up filed in Received Email.
        host.Execute("move 1 GalsaLia");
        host.Execute("move 1 GalsaLia/Received Email");
        host.Execute("move 1 GalsaLia/Sent Email");
        Addin.AssertFiled(host, "GalsaLia/Received Email", "One", "Two", "Three");
        host.Execute("folder GalsaLia/Received Email");
        host.Execute("move 1 GalsaLia/Sent Email"); // filed already: HNDlg is Y
        host.Pump(() => false, 500);
        // Nothing is left pending after the second move.
        Assert.Equal("", host.Execute("pending"));
        Assert.Empty(host.Dialogs);
    });

    [Fact]
    public void GalsaLiasAnswersAreRemovedAndACancelledFilingStopsInUpdateMessage() => Addin.Run(() =>
    {
        var host = Addin.Start();
        host.Execute("receive ann@example.com Filed");
        host.Execute("receive ann@example.com Cancelled");
        host.Execute("select 1");
        Assert.True(host.Add("ribbon"));
        Addin.AssertFiled(host, "GalsaLia/Received Email", "Filed"); // answered, then removed
        var cancel = Path.Combine(Path.GetDirectoryName(typeof(GalsaLia.Stub.Program).Assembly.Location), "cancel");
        // While this file exists beside the program, the next filing is answered as cancelled. The
        // finally removes it so later tests are not affected.
        File.WriteAllText(cancel, "");
        try
        {
            host.Execute("select 1");
            Assert.True(host.Add("ribbon"));
            // UpdateMessage finds the mail, counts the explorers and stops at releasing them: no COM object here
            var stop = Assert.Throws<ArgumentException>(() => host.Pump(() => false, 10000));
            Assert.StartsWith("  at System.Runtime.InteropServices.Marshal.ReleaseComObject", stop.StackTrace);
            Assert.Contains("at GalsaLia.EmailManager.AddinModule.UpdateMessage", stop.StackTrace);
        }
        finally
        {
            File.Delete(cancel);
        }
        // The cancelled entry stays pending with its return value, because the return timer
        // stopped.
        Assert.Contains("Return Value=HNEMRTS", host.Execute("pending")); // not removed, the return timer stopped
        // Mails[1] is the second mail, so the cancelled mail is still in Received Email.
        Assert.Equal("Cancelled", host.App.FindFolder("GalsaLia/Received Email").Mails[1].Subject);
        Assert.Empty(host.Dialogs); // no Move to Inbox / Delete dialog
    });

    [Fact]
    public void ErrorsShowTheErrorDialogWithReportErrorsFromTheFifth() => Addin.Run(() =>
    {
        var host = Addin.Start();
        // Adding with nothing selected raises the error dialog. The helper returns the text of the
        // latest dialog.
        string Error() { host.Add("ribbon"); return host.Dialogs.Last(); } // nothing selected
        Assert.Contains("No Items Selected", Error());
        // The second to fourth errors offer only Dismiss, and the fifth adds Report Errors.
        foreach (var _ in "234") Assert.EndsWith("[Dismiss] -> 100", Error());
        Assert.EndsWith("[Dismiss, Report Errors] -> 100", Error());
        host.Execute("answer 101");
        Assert.EndsWith("[Dismiss, Report Errors] -> 101", Error());
        // Answering 101 (Report Errors) restarted the count, so the next error again offers only
        // Dismiss.
        Assert.EndsWith("[Dismiss] -> 101", Error()); // the count started again
        host.Dialogs.Clear();
    });

    [Fact]
    public void OfflinePromptStoresTitleAndDescription() => Addin.Run(() =>
    {
        var host = Addin.Start();
        host.Execute("receive ann@example.com Q3: plan?");
        host.Execute("select 1");
        // Unregistering makes the program unreachable, so filing falls back to the offline prompt.
        GalsaLia.Stub.Program.Main(new[] { "--unregister" }); // GalsaLia can't be reached
        // Add blocks while the prompt is shown, so a timer polls every 50 ms for the form and then
        // fills it in.
        var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += (_, _) =>
        {
            // Keeps polling until the prompt form is open.
            if (System.Windows.Forms.Application.OpenForms["TfOfflinePrompt"] is not { } prompt) return;
            timer.Stop();
            prompt.Controls.Find("mDesc", true)[0].Text = "Line one\r\nLine two";
            ((System.Windows.Forms.Button)prompt.Controls.Find("btnOk", true)[0]).PerformClick();
        };
        Assert.True(host.Add("ribbon"));
        timer.Dispose();

        var mail = host.App.FindFolder("GalsaLia/Received Email").Mails.Single();
        // The title drops characters from the subject: "Q3: plan?" is stored as "Q3 plan". The
        // two-line description is kept as typed.
        Assert.Equal(("Q3 plan", "Line one\r\nLine two"), (mail.Property("HNTitle"), mail.Property("HNDesc")));
        Assert.Contains(mail.EntryID, host.Execute("pending")); // handed over once GalsaLia is back
    });

    [Fact]
    public void MDaemonShowsSentItemsAfterTheDelayUntilTheMailIsFiled() => Addin.Run(() =>
    {
        var host = Addin.Start();
        host.Execute("settings cMDaemon=true MDaemonDelay=200");
        host.Execute("folder Drafts");
        // Keeps the original Dispatch so it can be restored after this one send.
        var post = host.App.Dispatch; // the mail server puts the sent mail in Sent Items a second later
        // The replacement delivers the sent mail 1000 ms later through a one-shot timer that
        // disposes itself.
        host.App.Dispatch = a =>
        {
            var later = new System.Windows.Forms.Timer { Interval = 1000, Enabled = true };
            later.Tick += (_, _) => { later.Dispose(); post(a); };
        };
        host.Execute("send ann@example.com Daemon");
        host.App.Dispatch = post;
        // With a 200 ms delay, Sent Items must become current within 900 ms, before the delayed
        // mail arrives.
        Assert.True(host.Pump(() => host.CurrentFolder == host.App.SentItems, 900));
        Addin.AssertFiled(host, "GalsaLia/Sent Email", "Daemon");
        // Once the mail is filed, the view returns to Drafts.
        Assert.Same(host.App.Drafts, host.CurrentFolder);
    });
}

/// <summary>
/// Runs each test body in the add-in domain and holds that run's Host and server in static fields.
/// </summary>
static class Addin
{
    /// <summary>
    /// Each subkey under this key is one entry waiting for the program.
    /// </summary>
    public const string PendingKey = @"Software\ixsalia\GalsaLia Email Manager\";
    /// <summary>
    /// The Host that Start made, read by InDomain after the body for dialogs and quitting.
    /// </summary>
    static Host current;
    static Services.ServiceHost services;

    /// <summary>
    /// Incremented by the route that Start maps, once for each feed request.
    /// </summary>
    public static int UpdateFeedReads { get; private set; }

    /// <summary>This test's server stand-in (update feed, identity, GalsaLia Online API, upload).</summary>
    public static Services.ServiceHost Server => services;

    /// <summary>
    /// Defaults to the Local environment on the Live track; mode null means on-premise.
    /// </summary>
    public static void Run(Action body, string environment = "Local", string mode = null, string track = "Live") => Run(body.Method, null, environment, mode, track);

    public static void Run(Action<string> body, string argument) => Run(body.Method, argument, "Local", null, "Live");

    static void Run(MethodInfo body, string argument, string environment, string mode, string track)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ServicesFixture).TypeHandle); // the run's credential file
        Configure(environment, mode, track);
        // Only strings cross into the domain: the body's type, method name and argument. InDomain
        // resolves them there.
        ADXLoader.RunInAddinDomain(OutlookHost.Program.ConfigFile, InDomain, new[] { body.DeclaringType.AssemblyQualifiedName, body.Name, argument });
    }

    // In the add-in domain: runs the body; what it throws comes back as a plain exception (xunit's don't cross domains).
    static int InDomain(string[] args)
    {
        try
        {
            // The type name is assembly-qualified, so it resolves in the add-in domain; true makes
            // a missing type throw.
            var type = Type.GetType(args[0], true);
            var method = type.GetMethod(args[1], BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // A static body gets a null target. An instance body is invoked on the object held in
            // the declaring type's static <>9 field.
            var target = method.IsStatic ? null : type.GetField("<>9", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            method.Invoke(target, method.GetParameters().Length == 0 ? null : new object[] { args[2] });
            // Any dialog containing "Email Manager Error" fails the test even when the body
            // passed.
            var errors = current?.Dialogs.Where(d => d.Contains("Email Manager Error")).ToList();
            if (errors?.Count > 0) throw new System.Exception("The add-in reported errors: " + string.Join(Environment.NewLine, errors));
            return 0;
        }
        catch (System.Exception e)
        {
            // Unwraps TargetInvocationException so the body's own exception text is reported, with
            // every recorded dialog appended.
            throw new InvalidOperationException((e is TargetInvocationException ? e.InnerException : e).ToString()
                + Environment.NewLine + "Dialogs: " + string.Join(Environment.NewLine, current?.Dialogs ?? new()));
        }
        finally
        {
            // Quits unless the body already did, so the add-in shuts down before the domain ends.
            if (current is { HasQuit: false }) current.Execute("quit");
            services?.Dispose();
        }
    }

    /// <summary>Outlook with the add-in loaded, in the mode of Run (on-premise unless named), GalsaLia installed or not, nothing pending.</summary>
    public static Host Start(bool installed = true, Action<OutlookApp> before = null)
    {
        // Configure rewrote this URL's port, so the server listens where the add-in will ask.
        var feed = System.Configuration.ConfigurationManager.AppSettings["AutoUpdateVersionPath"];
        services = new Services.ServiceHost(new Uri(feed).Port);
        // Maps the feed route so that every read is counted, returning the update JSON unchanged.
        services.Map("GET", "/update/version.json", _ => { UpdateFeedReads++; return Services.Response.Json(services.Data["update"].ToString()); });
        services.Start();
        GalsaLia.Stub.Program.Main(new[] { installed ? "--register" : "--unregister" });
        // False means a missing key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(PendingKey, false);

        current = new Host();
        before?.Invoke(current.App);
        // A never-true condition runs the loop for 50 ms, so the mailbox's own events for what
        // before created are handled before the add-in is there.
        current.Pump(() => false, 50); // Outlook's events for what was there before the add-in
        current.Load();
        current.Pump(() => false, 100);
        // Without a first folder switch, the menu stays unavailable, as the startup test checks.
        current.Execute("folder Inbox"); // the GalsaLia menu follows the folder from the first folder switch on
        return current;
    }

    // The add-in's configuration, written before its domain starts (Mono reads it once): on-premise, cloud or hub
    // (mode), every server URL at this run's server stand-in.
    static void Configure(string environment, string mode, string track)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ServicesFixture).TypeHandle);
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once so the
        // server can bind that port later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var config = XDocument.Load(OutlookHost.Program.ConfigFile);
        // Single throws when a key is absent or appears twice in the file.
        void Set(string key, string value) => config.Descendants("add").Single(a => (string)a.Attribute("key") == key).SetAttributeValue("value", value);
        // A null mode sets both flags to false, which is on-premise.
        Set("useCloud", (mode == "cloud").ToString().ToLowerInvariant());
        Set("useHub", (mode == "hub").ToString().ToLowerInvariant());
        Set("EnvironmentType", environment);
        Set("AutoUpdateTrack", track);
        foreach (var add in config.Descendants("add"))
            add.SetAttributeValue("value", System.Text.RegularExpressions.Regex.Replace((string)add.Attribute("value"), @"127\.0\.0\.1:\d+", "127.0.0.1:" + port));
        config.Save(OutlookHost.Program.ConfigFile);
    }

    /// <summary>
    /// The selected mails were filed: moved into the folder, saved as .msg files, entered in the registry and handed
    /// to GalsaLia (launched with /H EMSAYSHI, the default 2-way method), whose answers the return timer takes in.
    /// </summary>
    public static void AssertFiled(Host host, string folder, params string[] subjects)
    {
        // Waits until every subject is in the folder, then checks the count again without waiting.
        host.Pump(() => host.App.FindFolder(folder).Mails.Count(m => subjects.Contains(m.Subject)) == subjects.Length);
        var filed = host.App.FindFolder(folder).Mails.Where(m => subjects.Contains(m.Subject)).ToList();
        Assert.Equal(subjects.Length, filed.Count);
        var entries = Pending().Select(e => (Id: (string)e["Original Email ID"], File: (string)e["Temp File Path"])).ToList();
        // The sorted comparison requires the registry entries to match the filed mails' IDs
        // exactly, with none missing and none extra.
        Assert.Equal(filed.Select(m => m.EntryID).OrderBy(i => i), entries.Select(e => e.Id).OrderBy(i => i));
        // Each saved message file must contain a Subject line.
        Assert.All(entries, e => Assert.Contains("Subject: ", File.ReadAllText(e.File)));
        var answers = Path.Combine(Path.GetDirectoryName(typeof(GalsaLia.Stub.Program).Assembly.Location), "filed.txt");
        Assert.True(host.Pump(() => File.Exists(answers) && filed.All(m => File.ReadAllText(answers).Contains(m.EntryID)), 20000), "GalsaLia did not answer");
        // The return timer removes the entries once the program has answered.
        Assert.True(host.Pump(() => Pending().Count == 0, 10000), "the return timer left entries pending");
    }

    /// <summary>
    /// Null when the mail lacks the property.
    /// </summary>
    public static string Property(this Mail mail, string name) => (string)mail.UserProperties.Item(name)?.Value;

    /// <summary>From now on, the events the add-in logs at Information and above (a sink beside LogBootstrapper's file).</summary>
    public static List<LogEvent> Logged()
    {
        var sink = new LogList();
        // The new logger still writes to the previous one, so the existing log keeps working; the
        // list gets Information and above.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Logger(Log.Logger).WriteTo.Sink(sink, LogEventLevel.Information).CreateLogger();
        return sink;
    }

    sealed class LogList : List<LogEvent>, ILogEventSink
    {
        public void Emit(LogEvent e) => Add(e);
    }

    // The entries waiting for GalsaLia; every key is closed again, or Mono's registry keeps serving its cached values.
    static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> Pending()
    {
        // A missing key gives an empty list.
        using var pending = Registry.CurrentUser.OpenSubKey(PendingKey);
        return (pending?.GetSubKeyNames() ?? new string[0]).Select(name =>
        {
            // Each entry key is disposed as soon as its values are copied.
            using var entry = pending.OpenSubKey(name);
            return entry.GetValueNames().ToDictionary(v => v, v => entry.GetValue(v));
        }).ToList();
    }
}
