/*
 * Drives MainForm through its named controls, pressing buttons with PerformClick, and checks what
 * lands outside the form: requests seen by a local TestServer, the saved Credentials and the dump
 * folder. Credentials are cleared on construction and on Dispose so no test starts signed in or
 * leaves a login behind; AutoDetect is off in every Config.
 */
using System.Windows.Forms;
using Xunit;
using static MsfsTelemetry.Tests.TestSupport;

namespace MsfsTelemetry.Tests;

// Needs a display: run under xvfb-run.
public class MainFormTests : IDisposable
{
    readonly TestServer _server = new() { Reply = "{\"token\":\"t-123\"}" };

    public MainFormTests() => Credentials.Clear();

    public void Dispose()
    {
        Credentials.Clear();
        _server.Dispose();
    }

    /// <summary>
    /// The search covers nested controls, and Single throws unless exactly one control carries the
    /// name.
    /// </summary>
    static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    static MainForm Open(Config cfg)
    {
        var form = new MainForm(cfg);
        form.Show();
        return form;
    }

    [Fact]
    public void SigningInSavesTheTokenTheServerReturned()
    {
        using var form = Open(new Config { Url = _server.Url, AutoDetect = false });
        Find<TextBox>(form, "username").Text = "pilot";
        Find<TextBox>(form, "password").Text = "secret";
        Find<Button>(form, "signIn").PerformClick();

        // Single also proves the click sent exactly one request.
        var login = _server.Requests.Single();
        Assert.Equal("/api/v1/login", login.Path);
        Assert.Equal("secret", login.Body.GetProperty("password").GetString());
        var saved = Credentials.Load()!;
        Assert.Equal(("pilot", "t-123", _server.Url), (saved.Username, saved.Token, saved.ServerUrl));
    }

    [Fact]
    public void AnEmptyPasswordSendsNothing()
    {
        using var form = Open(new Config { Url = _server.Url, AutoDetect = false });
        Find<TextBox>(form, "username").Text = "pilot";
        Find<Button>(form, "signIn").PerformClick();

        // With no password the form only shows a message: nothing reaches the server and nothing
        // is saved.
        Assert.Empty(_server.Requests);
        Assert.NotEmpty(Find<Label>(form, "message").Text);
        Assert.Null(Credentials.Load());
    }

    [Fact]
    public void SavingTheDumpAsAnArchiveListsItWithItsFlights()
    {
        var cfg = new Config { DumpEnabled = true, Dump = TempDir(), AutoDetect = false };
        var dump = DumpOfTwoSessions(cfg.Dump);

        using var form = Open(cfg);
        Find<TextBox>(form, "archiveName").Text = "practice 1";
        Find<Button>(form, "saveArchive").PerformClick();

        var listed = Find<ListBox>(form, "archives").Items.Cast<object>().Single().ToString();
        Assert.Contains("practice 1", listed);
        Assert.Contains("2 flight(s)", listed);
        // Archiving takes the four segments out of the dump, so Pending reports (0, 0) and the
        // second click finds nothing to archive.
        Assert.Equal((0, 0L), dump.Pending());

        Find<Button>(form, "saveArchive").PerformClick();
        Assert.Equal("There is nothing in the dump folder to archive.", Find<Label>(form, "dumpMessage").Text);
    }
}
