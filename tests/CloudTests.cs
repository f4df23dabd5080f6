/*
 * Tests the add-in's cloud mode end to end, each test running inside Addin.Run with mode "cloud".
 * Cloud.Start stores a sign-in and lets a test edit the server's JSON data before startup reads
 * it. It then pumps the message loop until the firm id is set or the add-in disables itself.
 * Filing is exercised by building the document details view model for a received mail and awaiting
 * its Initialize and SaveCommand through Cloud.Await, so their continuations run on the pumped
 * loop. The tests then check the server's recorded documents, files and chunk counts and the
 * folder the mail ended in. Internal state is read by reflection, so a renamed internal type,
 * property or field fails these tests only at run time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using GalsaLia.EmailManager;
using GalsaLia.EmailManager.Features.Cache;
using GalsaLia.EmailManager.Features.DocumentDetails;
using Meziantou.Framework.Win32;
using Microsoft.Office.Interop.Outlook.InMemory;
using Newtonsoft.Json.Linq;
using OutlookHost;
using Xunit;

namespace GalsaLia.Tests;

// The add-in in cloud mode (useCloud) against the server stand-in: startup signs in and reads the firm; filing goes
// through DocumentDetailsWindow, which is WPF and can't be shown under Mono, so the tests drive its view model and
// SaveCommand as the window does (DocumentDetailsControl: the view model, Initialize, the refresh buttons, Save).
[Collection("addin")]
public class CloudTests
{
    [Fact]
    public void StartupSignsInFromTheStoredTokenAndAddsTheFirm() => Addin.Run(() =>
    {
        var host = Cloud.Start();
        // Started only returns once FirmId is non-null or the add-in is disabled, so this value
        // also proves the firm lookup finished.
        Assert.Equal(42, Cloud.Internal("Reporting.ReportBaseData", "FirmId"));
        Assert.True((bool)Cloud.Internal("AppState", "IdentityEnabled")); // the Live track's flag
        Assert.Equal("Test User", Cloud.Internal("AppState", "DramevexUserName"));
        Assert.NotNull(host.App.FindFolder("GalsaLia/Received Email"));
        // The update feed is read exactly once during this startup.
        Assert.Equal(1, Addin.UpdateFeedReads);
    }, mode: "cloud");

    [Fact]
    public void StartupWithoutSubscriptionLogsOutAndDisables() => Addin.Run(() =>
    {
        // Emptying the online subscribers list makes the subscription check fail, so Started ends
        // through its Disabled branch instead of FirmId.
        var host = Cloud.Start(data => data["online"]["subscribers"] = new JArray());
        Assert.StartsWith("message: No GalsaLia Online subscription found | No GalsaLia Online subscription found for the logged in user:", host.Dialogs.Single());
        Assert.True(Cloud.Disabled(host));
        Assert.Null(CredentialManager.ReadCredential("GalsaLiaX_Email_Manager")); // logged out
        // With the add-in disabled, adding the ribbon button reports false.
        Assert.False(host.Add("ribbon"));
        // Startup stopped before the firm lookup, so FirmId was never set.
        Assert.Null(Cloud.Internal("Reporting.ReportBaseData", "FirmId"));
    }, mode: "cloud");

    [Fact]
    public void StartupWithoutIdentityGoesToTheAuth0Login() => Addin.Run(() =>
    {
        // Turning off the Live track's IdentityEnabled flag before startup sends it down the other
        // login path.
        var host = Cloud.Start(data => data["update"]["Live"]["IdentityEnabled"] = false);
        Assert.False((bool)Cloud.Internal("AppState", "IdentityEnabled"));
        Assert.True(Cloud.Disabled(host)); // LoginWindow (WPF) can't be created here
        Assert.Null(Cloud.Internal("AppState", "DramevexUserName"));
        // What the window's OK hands on: LoginClient.LoginAsync with the user's name and password, then the token.
        var auth0 = (IxsaLia.Login.LoginClient)Cloud.Internal("AppState", "Auth0Client");
        // Cloud.Await is needed rather than a blocking wait because the login's awaits resume on
        // the pumped loop.
        Assert.True(Cloud.Await(host, auth0.LoginAsync("test.user@example.com", "Passw0rd!")));
        // After this login the API reaches the firm settings and gets the same firm id as the
        // identity path.
        Assert.Equal(42, Cloud.Await(host, ServiceCache.ApiAccess.GetUsersFirmSettingsAsync()).FirmId);
    }, mode: "cloud");

    [Fact]
    public void DocumentDetailsLoadThroughTheCacheAndTheRefreshButtonsFetchAgain() => Addin.Run(() =>
    {
        var host = Cloud.Start();
        var model = Cloud.Details(host, Cloud.Receive(host, "Loaded"));
        // The default filename is "From", the sender's name and the subject.
        Assert.Equal("From ann Loaded", model.Details.Filename);
        Assert.Equal(new[] { "Acme Pty Ltd", "Initech", "Umbrella Holdings" }, model.Clients.Select(c => c.Name));
        Assert.Equal(new[] { "Please select a Team...", "Conveyancing", "Litigation" }, model.Teams.Select(t => t.Name));
        Assert.Equal(new[] { "Please select a Filter...", "General" }, model.Filters.Select(f => f.Name)); // the filters of no team
        // With nothing chosen, team and filter default to the first, placeholder entries.
        Assert.Equal((model.Teams[0], model.Filters[0]), (model.Details.Team, model.Details.Filter));

        ((JArray)Addin.Server.Data["online"]["clients"]).Add(new JObject { ["Id"] = 4, ["Name"] = "Wayne Enterprises" });
        ((JArray)Addin.Server.Data["online"]["teams"]).Add(new JObject { ["Id"] = 12, ["Name"] = "Probate" });
        // A second view model for the same mail, built after the server gained a client and a
        // team.
        var again = Cloud.Details(host, host.App.Inbox.Mails.Single());
        Assert.Equal((3, 3), (again.Clients.Count, again.Teams.Count)); // from the memory cache
        // forceServerFetch bypasses the cache: clients rise from 3 to 4, and teams come back as 3
        // server teams with no placeholder, where the cached list held the placeholder plus 2.
        Assert.Equal(4, Cloud.Await(host, ServiceCache.ClientService.GetAll(forceServerFetch: true)).Length);
        Assert.Equal(3, Cloud.Await(host, ServiceCache.TeamService.GetAll(forceServerFetch: true)).Length);
        // Filters are fetched per team id; 10 is the team that Teams[1] posts as, so this lists
        // its filters rather than those of no team.
        Assert.Equal(new[] { "Contracts", "Leases" }, Cloud.Await(host, ServiceCache.FilterService.GetAllForDocuments(10, forceServerFetch: true)).Select(f => f.Name));
    }, mode: "cloud");

    [Fact]
    public void SavesASmallMailInOnePostAndMovesIt() => Addin.Run(() =>
    {
        var host = Cloud.Start();
        var mail = Cloud.Receive(host, "Small");
        // Selects the first mail in the explorer so the ribbon action works on it.
        host.Execute("select 1");
        Assert.True(host.Add("ribbon"));
        Assert.Equal("Y", mail.UserProperties.Item("HNDlg").Value); // SendToGalsaLia went on to DocumentDetailsWindow, which can't be made here

        var model = Cloud.Details(host, mail);
        // Clients[1] and Teams[1] show up as ids 2 and 10 in the posted document.
        model.Details.Client = model.Clients[1];
        model.Details.Team = model.Teams[1];
        var completed = 0;
        // Completed is what closes the window, so counting it shows the save finished.
        model.Completed += (_, _) => completed++;
        // ExecuteTask exposes the command's async body as a task the test can pump until done.
        Cloud.Await(host, model.SaveCommand.ExecuteTask(null));

        var document = (JObject)Addin.Server.Online.Documents.Single();
        // The document record carries the .msg name, the chosen client and team ids, and ends in
        // the uploaded state.
        Assert.Equal(("From ann Small.msg", 2, 2, 10, "uploaded"), ((string)document["Name"], (int)document["DocumentStatusId"], (int)document["ClientIds"].Single(), (int)document["TeamIds"].Single(), (string)document["Status"]));
        // The uploaded bytes equal the .msg the add-in first wrote to the GALSALIA EMAIL FILES
        // folder under the temp path.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "GALSALIA EMAIL FILES", "From ann Small.msg")), Addin.Server.Online.Files["From ann Small.msg"]);
        // A small mail fits in a single chunk.
        Assert.Equal(1, Addin.Server.Online.Chunks["From ann Small.msg"]);
        Assert.Equal("Small", host.App.FindFolder("GalsaLia/Received Email").Mails.Single().Subject);
        Assert.Equal(1, completed); // the window closes
    }, mode: "cloud");

    [Fact]
    public void SavesABigMailInChunks() => Addin.Run(() =>
    {
        var host = Cloud.Start();
        // A 5,000,000-character body pushes the .msg past two chunks of 2,048,000 bytes, that is
        // past 4,096,000, so a third chunk is needed.
        var mail = Cloud.Receive(host, "Big", new string('x', 5000000));
        // Opening the mail in an inspector makes the save go through the inspector button instead
        // of the ribbon.
        host.Execute("open 1");
        Assert.True(host.Add("inspector"));

        var model = Cloud.Details(host, mail);
        model.Details.Client = model.Clients[0];
        Cloud.Await(host, model.SaveCommand.ExecuteTask(null));

        var document = (JObject)Addin.Server.Online.Documents.Single();
        Assert.Equal("uploaded", (string)document["Status"]);
        // The size declared on the record matches the length of the reassembled file.
        Assert.Equal((long)document["Size"], Addin.Server.Online.Files["From ann Big.msg"].Length);
        Assert.Equal(3, Addin.Server.Online.Chunks["From ann Big.msg"]); // 2,048,000 + 2,048,000 + the rest
        Assert.Equal("Big", host.App.FindFolder("GalsaLia/Received Email").Mails.Single().Subject);
    }, mode: "cloud");

    [Fact]
    public void RefusesToSaveWithoutAClientWhenTheFirmForcesIt() => Addin.Run(() =>
    {
        var host = Cloud.Start();
        var model = Cloud.Details(host, Cloud.Receive(host, "No client"));
        var saved = Path.Combine(Path.GetTempPath(), "GALSALIA EMAIL FILES", "From ann No client.msg");
        // The saved file is deleted first, so finding it afterwards proves this save wrote it.
        File.Delete(saved);
        // No client is chosen, and the firm's settings require one.
        Cloud.Await(host, model.SaveCommand.ExecuteTask(null));

        // The refusal is only a message: nothing is posted and the mail stays in the Inbox.
        Assert.Equal("A client must be selected before the document can be saved", System.Windows.MessageBox.Shown.Single());
        Assert.Empty(Addin.Server.Online.Documents);
        Assert.True(File.Exists(saved)); // saved before the check
        Assert.Single(host.App.Inbox.Mails);
    }, mode: "cloud");

    [Fact]
    public void RemovesTheDocumentAndShowsTheFailureWhenTheUploadFails() => Addin.Run(() =>
    {
        var host = Cloud.Start();
        // Maps POST /upload to a 401 reply so the upload step fails after the document record
        // exists.
        Addin.Server.Map("POST", "/upload", _ => new Services.Response { Status = 401, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes("401 not authorised") }); // the token refused
        var model = Cloud.Details(host, Cloud.Receive(host, "Refused"));
        model.Details.Client = model.Clients[0];
        // The failure escapes SaveCommand, and Cloud.Await rethrows it here.
        var failure = Assert.Throws<System.Exception>(() => Cloud.Await(host, model.SaveCommand.ExecuteTask(null)));

        // The record created before the upload is set to removed once the upload fails.
        Assert.Equal("removed", (string)Addin.Server.Online.Documents.Single()["Status"]);
        // The message appends the HTTP reason phrase of the failed reply.
        Assert.Equal("Unable to upload email to GalsaLia Online. Please try again." + Environment.NewLine + "Response(s):" + Environment.NewLine + "Unauthorized", System.Windows.MessageBox.Shown.Single());
        Assert.StartsWith("Failed executing SaveCommand: Unable to upload email", failure.Message);
        Assert.Single(host.App.Inbox.Mails);
    }, mode: "cloud");
}

/// <summary>
/// Helpers that start the add-in in cloud mode, read its internal state by reflection and wait on
/// async work by pumping the host's message loop.
/// </summary>
static class Cloud
{
    /// <summary>Cloud startup with the user's earlier sign-in stored; the servers' data changed first when asked.</summary>
    public static Host Start(Action<JObject> data = null) => Addin.Start(before: _ =>
    {
        // Writes a sign-in under the manager's credential name before the add-in starts, so
        // startup finds a stored token.
        Services.Program.StoreSignIn(Addin.Server, "GalsaLiaX_Email_Manager", "galsalia-email-manager");
        // Lets the test change the server data before startup reads it.
        data?.Invoke(Addin.Server.Data);
    }).Started();

    // Startup goes on after the sign-in; done with the firm's id or the manager disabled.
    static Host Started(this Host host)
    {
        // Polls for up to 30,000 ms; either a firm id or a disabled add-in counts as a finished
        // startup.
        Assert.True(host.Pump(() => Internal("Reporting.ReportBaseData", "FirmId") != null || Disabled(host), 30000), "startup did not finish");
        return host;
    }

    /// <summary>A static property of one of the add-in's internal types (GalsaLia.EmailManager.Common.*).</summary>
    public static object Internal(string type, string property) => typeof(AddinModule).Assembly.GetType("GalsaLia.EmailManager.Common." + type, true)
        .GetProperty(property, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);

    /// <summary>
    /// Reads the private instance field _addinDisabled of the host's add-in module.
    /// </summary>
    public static bool Disabled(Host host) => (bool)typeof(AddinModule).GetField("_addinDisabled", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Module);

    public static Mail Receive(Host host, string subject, string body = "")
    {
        // Creates a mail from a fixed sender and delivers it to the Inbox.
        var mail = host.App.Receive(host.App.CreateMail(subject, body, new Person("ann", "ann@example.com")));
        host.Pump(() => false, 100); // Outlook's events for it
        return mail;
    }

    /// <summary>The view model as DocumentDetailsControl makes and initializes it for the mail.</summary>
    public static DocumentDetailsViewModel Details(Host host, Mail mail)
    {
        var model = new DocumentDetailsViewModel(new DocumentDetailsParameters(mail));
        Await(host, model.Initialize());
        return model;
    }

    /// <summary>Runs the message loop until the task (whose awaits come back to it) is done.</summary>
    public static T Await<T>(Host host, Task<T> task)
    {
        // Waits through the non-generic overload, then GetResult hands back the value.
        Await(host, (Task)task);
        return task.GetAwaiter().GetResult();
    }

    public static void Await(Host host, Task task)
    {
        // After pumping up to 30,000 ms, GetResult rethrows the task's own exception rather than
        // an AggregateException.
        Assert.True(host.Pump(() => task.IsCompleted, 30000), "still running");
        task.GetAwaiter().GetResult();
    }
}
