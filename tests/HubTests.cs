/*
 * Tests hub mode. Hub.Start stores a refresh token, starts the add-in, waits until the Sent Email
 * folder exists and selects the Inbox again. Mails arrive through the host's receive command.
 * Filing is driven by host commands such as select, open, send and delete, while `hub` commands
 * queue the answer the filing window will get before the action that opens it. Results are checked
 * against the server's hub records and files, the GalsaLia folders, the host's dialogs and the hub
 * windows that were opened.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalsaLia.EmailManager.Features.DramevexAddDetails;
using Meziantou.Framework.Win32;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Outlook.InMemory;
using Newtonsoft.Json.Linq;
using OutlookHost;
using Xunit;

namespace GalsaLia.Tests;

// The add-in in hub mode (useHub): signed in through AuthClient from a stored refresh token, filing through the hub
// API of the server stand-in. Its filing window (DramevexAddWindow, WPF) opens as an empty dialog through the WPF
// stand-in; the host's `hub` command stands in for the user there, acting on the window's view model as its buttons do.
[Collection("addin")]
public class HubTests
{
    [Fact]
    public void SignsInFromTheStoredTokenAndSignsOutOnTheAccountPage() => Addin.Run(() =>
    {
        var host = Hub.Start();
        Assert.True(host.Control("Received Email").IsAvailable); // started: the sign-in succeeded

        // The signout command returns the account page's text, which names the signed-in user
        // before signing out.
        Assert.Contains("| Logged in as: Test User", host.Execute("options signout"));
        // Signing out deletes the stored credential.
        Assert.Null(CredentialManager.ReadCredential("GalsaLiaX_Email_Manager"));
        Assert.False(host.Add("ribbon")); // the manager is disabled without a user
    }, mode: "hub");

    [Fact]
    public void InitializeListsTheMailsClientsThenNewRecentOnesAndKeepsThemWhenCancelled() => Addin.Run(() =>
    {
        var host = Hub.Start();
        var mail = Hub.Receive(host, "contact@acme.example", "Lease");
        using var cancel = new CancellationTokenSource();
        // The token source passed here is the one a later Initialize checks.
        var model = new DramevexAddDetailsViewModel(new DramevexAddDetailsParameters(mail, false, false, false, false), cancel);

        // Hub.Wait pumps the loop until Initialize has filled DramevexDestinations.
        Hub.Wait(host, model.Initialize(mail));
        var listed = model.DramevexDestinations;
        Assert.Equal(new[] { "Acme Pty Ltd", "Initech", "Umbrella Holdings" }, listed.Select(c => c.EntityName)); // Acme is recent too
        cancel.Cancel();
        // With the token cancelled, this Initialize leaves the list as it was.
        Hub.Wait(host, model.Initialize(mail));
        // Assert.Same requires the very same list instance, not an equal new one.
        Assert.Same(listed, model.DramevexDestinations);
    }, mode: "hub");

    [Fact]
    public void DetailsNameTheMailAndValidateTheirLengths() => Addin.Run(() =>
    {
        var host = Hub.Start();
        var details = new DramevexAddDetailsModel(Hub.Receive(host, "ann@example.com", "RE: a/b?"));

        // Characters such as ':', '/' and '?' are dropped from the filename, so "RE: a/b?" becomes
        // "RE ab"; the description lists the recipients, and the defaults are valid.
        Assert.Equal(("From ann RE ab", "Recipients: Test User", true), (details.Filename, details.Description, details.IsValid));
        details.Keywords = "lease \t  renewal";
        // Runs of spaces and tabs collapse to one space.
        Assert.Equal("lease renewal", details.Keywords);
        // 81 characters is too long for a filename.
        details.Filename = new string('x', 81);
        Assert.False(details.IsValid);
        details.Filename = "?";
        // A name made only of dropped characters becomes empty, which is invalid.
        Assert.Equal(("", false), (details.Filename, details.IsValid));
        details.Filename = "Lease";
        // A 257-character description is too long.
        details.Description = new string('x', 257);
        Assert.False(details.IsValid);
    }, mode: "hub");

    [Fact]
    public void ExplorerAddCreatesTheRecordUploadsTheMailAndMovesIt() => Addin.Run(() =>
    {
        var host = Hub.Start();
        Hub.Receive(host, "contact@acme.example", "Lease");
        host.Execute("select 1");
        // Queues the add to this client, which the filing window opened by the ribbon action will
        // take.
        host.Execute("hub add Initech");
        Assert.True(host.Add("ribbon"));

        var record = Addin.Server.Hub.Records.Single();
        // The title is the mail's default filename, and the contact code comes from the chosen
        // client.
        Assert.Equal((2, 500, "INIT", "From contact Lease"), ((int)record["SubLocationId"], (int)record["LocationId"], (string)record["ContactCode"], (string)record["Title"])); // no location of its own: the default
        // The uploaded file is stored under the record id and holds the mail's subject header.
        Assert.Contains("Subject: Lease", Encoding.UTF8.GetString(Addin.Server.Hub.Files[record["RecordId"] + "/From contact Lease.msg"]));
        Assert.Equal("Lease", host.App.FindFolder("GalsaLia/Received Email").Mails.Single().Subject); // added (103): moved
    }, mode: "hub");

    [Fact]
    public void InspectorAddHandsTheMailToGalsaLiaWhenProfiledThere() => Addin.Run(() =>
    {
        var host = Hub.Start();
        Hub.Receive(host, "contact@acme.example", "Opened");
        host.Execute("open 1");
        // Queues the profile answer for the window the inspector button opens.
        host.Execute("hub profile");
        Assert.True(host.Add("inspector"));

        Addin.AssertFiled(host, "GalsaLia/Received Email", "Opened"); // profile in DRAMEVEX (100): the desktop program files it
        // No hub record is made, and the inspector stays open.
        Assert.Empty(Addin.Server.Hub.Records);
        Assert.Single(host.App.OpenInspectors);
    }, mode: "hub");

    [Fact]
    public void SendPromptKeepsTheChoiceOnTheMailThatSentItemsFilesLater() => Addin.Run(() =>
    {
        var host = Hub.Start();
        // Two answers are queued: first return to the message, then add to a client.
        host.Execute("hub return");
        host.Execute("hub add Acme Pty Ltd");
        Assert.Contains("send cancelled", host.Execute("send contact@acme.example Offer")); // return to the message (102)
        Assert.Contains("sent", host.Execute("send contact@acme.example Offer"));

        // The add choice is kept as JSON in a user property on the sent mail instead of being
        // filed at once.
        var kept = JObject.Parse((string)host.App.SentItems.Mails.Single().UserProperties.Item("DRAMEVEXEmailProperties").Value);
        Assert.Equal(("test.user@example.com", 501, "To contact Offer"), ((string)kept["SentByEmail"], (int)kept["DramevexCreateRecord"]["LocationId"], (string)kept["DramevexCreateRecord"]["Title"]));
        Assert.Empty(Addin.Server.Hub.Records);
        // Waits for the sent-items timer to move the mail to Sent Email and upload one file.
        Assert.True(host.Pump(() => host.App.FindFolder("GalsaLia/Sent Email").Mails.Count == 1 && Addin.Server.Hub.Files.Count == 1), "the sent-items timer did not file the mail");
        Assert.Equal("To contact Offer", (string)Addin.Server.Hub.Records.Single()["Title"]);
        Assert.Equal(2, host.HubWindows.Count); // filed from the kept choice, without a prompt
    }, mode: "hub");

    [Fact]
    public void DeletePromptSkipsTheWholeBatchWithSkipAll() => Addin.Run(() =>
    {
        var host = Hub.Start();
        Hub.Receive(host, "ann@example.com", "One");
        Hub.Receive(host, "bob@example.com", "Two");
        // Skip-all is queued as the answer to the first delete prompt.
        host.Execute("hub skipall");
        host.Execute("delete 1");
        host.Execute("delete 1");

        // Both deleted mails end with HNDlg set to "N".
        Assert.True(host.Pump(() => host.App.DeletedItems.Mails.Count(m => (string)m.UserProperties.Item("HNDlg")?.Value == "N") == 2), "the batch was not skipped");
        Assert.True(host.HubWindows.Single().IsMultipleDeleted); // one prompt (104) for both
    }, mode: "hub");

    [Fact]
    public void FailedUploadIsShownAndTheWindowStaysOpen() => Addin.Run(() =>
    {
        var host = Hub.Start();
        // Record creation now fails with 503.
        Addin.Server.Map("POST", "/hub/v2/records/createrecord", _ => Services.Response.Error(503, "unavailable"));
        Hub.Receive(host, "contact@acme.example", "Lease");
        host.Execute("select 1");
        host.Execute("hub add Acme Pty Ltd");
        // A second answer, skip, is queued for after the failed add.
        host.Execute("hub skip");
        Assert.True(host.Add("toolbar"));

        // The failure message names the method, the path and the 503 status.
        Assert.Matches("^Failed to upload email to GalsaLia.(?s:.*)Reason: POST .* 503", System.Windows.MessageBox.Shown.Single());
        Assert.Equal((1, 2), (host.HubWindows.Count, host.Dialogs.Count(d => d.StartsWith("hub: Subject: Lease")))); // the same window took the skip (101)
        // The mail is not moved after the failure.
        Assert.Single(host.App.Inbox.Mails);
    }, mode: "hub");

    [Fact]
    public void MailFiledBeforeByTheUserIsMovedWithoutAPrompt() => Addin.Run(() =>
    {
        var host = Hub.Start();
        // One mail is marked as already filed by the user, and the other carries a kept choice as
        // JSON; neither should open a window.
        Hub.Receive(host, "ann@example.com", "Filed").UserProperties.Add("HNAlreadyFiled", OlUserPropertyType.olText).Value = "Y";
        Hub.Receive(host, "contact@acme.example", "Chosen").UserProperties.Add("DRAMEVEXEmailProperties", OlUserPropertyType.olText).Value =
            """{"SentByEmail":"test.user@example.com","DramevexCreateRecord":{"SubLocationId":3,"LocationId":503,"Title":"Chosen before"}}""";
        host.Execute("select 1 2");
        // Both mails are filed from the context menu.
        Assert.True(host.Add("menu"));

        Assert.Equal(new[] { "Chosen", "Filed" }, host.App.FindFolder("GalsaLia/Received Email").Mails.Select(m => m.Subject).OrderBy(s => s));
        // The kept choice's title becomes the uploaded file's name under its record id.
        Assert.True(host.Pump(() => Addin.Server.Hub.Files.ContainsKey("1000/Chosen before.msg")), "the kept choice was not uploaded");
        Assert.Equal(503, (int)Addin.Server.Hub.Records.Single()["LocationId"]);
        Assert.Empty(host.HubWindows);
    }, mode: "hub");
}

/// <summary>
/// Helpers to start the add-in in hub mode, receive mails and wait on tasks by pumping the host.
/// </summary>
static class Hub
{
    /// <summary>Outlook with the add-in started in hub mode, signed in from a stored refresh token (the earlier sign-in).</summary>
    public static Host Start()
    {
        var host = Addin.Start(before: _ => Services.Program.StoreSignIn(Addin.Server, "GalsaLiaX_Email_Manager", "galsalia-email-manager"));
        // Startup counts as done once the Sent Email folder exists.
        Assert.True(host.Pump(() => host.App.FindFolder("GalsaLia/Sent Email") != null), "the hub startup did not finish");
        host.Execute("folder Inbox"); // again: the startup ended after the first
        return host;
    }

    public static Mail Receive(Host host, string from, string subject)
    {
        host.Execute($"receive {from} {subject}");
        // receive appends to the Inbox, so the last mail is the new one.
        return host.App.Inbox.Mails.Last();
    }

    /// <summary>
    /// Pumps with the host's default timeout until the task completes; it does not call GetResult,
    /// so a faulted task passes.
    /// </summary>
    public static void Wait(Host host, Task task) => Assert.True(host.Pump(() => task.IsCompleted), "still waiting");
}
