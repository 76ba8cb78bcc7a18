/*
 * Tests the update service with an injected fetch function in place of network access and an
 * injected opener in place of launching a download. Every service is built with the same current
 * version, 2026.11.12.32. The version in the manifest therefore decides between Available and
 * UpToDate. Malformed manifests, fetch failures and an empty feed give the other two statuses.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>AppUpdateService as the main window uses it, with an injected manifest fetch and download opener.</summary>
public class UpdateServiceTests
{
    const string Feed = "https://updates.mapatelier.test/update.json";
    /// <summary>
    /// The null third argument and the optional opener are passed through unchanged. Every status
    /// check in these tests compares against the fixed version string.
    /// </summary>
    static AppUpdateService Service(string feed, Func<Uri, string> fetch, Action<Uri> open = null) { return new AppUpdateService("2026.11.12.32", feed, null, fetch, open); }
    static string Manifest(string version) { return "{\"version\":\"" + version + "\",\"download_url\":\"https://updates.mapatelier.test/MapAtelier.zip\",\"release_notes\":\"Corrections.\"}"; }

    [Fact]
    public void CheckReadsTheManifestAndSaysAvailableUpToDateUnavailableOrNotConfigured()
    {
        Uri asked = null;
        var available = Service(Feed, u => { asked = u; return Manifest("2026.12.1.0"); }).Check();
        Assert.Equal(AppUpdateService.UpdateStatus.Available, available.Status);
        Assert.Equal(new Version(2026, 12, 1, 0), available.Version); Assert.Equal(Feed, asked.AbsoluteUri);
        Assert.Equal(AppUpdateService.UpdateStatus.UpToDate, Service(Feed, u => Manifest("2026.11.12.32")).Check().Status);
        // Each input must give Unavailable: a two-part version, a JSON array instead of an object,
        // a plain http download address, and text that is not JSON.
        foreach (string bad in new[] { "{\"version\":\"2027.1\"}", "[1,2]", Manifest("2027.1.1.1").Replace("https:", "http:"), "pas du JSON" })
            Assert.Equal(AppUpdateService.UpdateStatus.Unavailable, Service(Feed, u => bad).Check().Status);
        Assert.Equal(AppUpdateService.UpdateStatus.Unavailable, Service(Feed, u => { throw new System.Net.WebException("hors ligne"); }).Check().Status);
        // An empty feed must give NotConfigured without fetching. The fetch throws, and a throwing
        // fetch gives Unavailable, so the status shows it was never called.
        Assert.Equal(AppUpdateService.UpdateStatus.NotConfigured, Service("", u => { throw new InvalidOperationException("jamais appelé"); }).Check().Status);
    }

    [Fact]
    public void DownloadButtonOfTheAvailableDialogOpensTheHttpsAddress()
    {
        Uri opened = null;
        var service = Service(Feed, u => Manifest("2027.1.0.0"), u => opened = u);
        using (Form dialog = service.CreateAvailableDialog(service.Check()))
        {
            dialog.Show();
            Button download = Controls(dialog).OfType<Button>().Single(b => b.Text == "Télécharger");
            download.PerformClick();
            Assert.Equal("https://updates.mapatelier.test/MapAtelier.zip", opened.AbsoluteUri);
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
        }
        // Builds the dialog from a result whose manifest version, 2026.1.0.0, is older than the
        // service's own version. That result is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => service.CreateAvailableDialog(Service(Feed, u => Manifest("2026.1.0.0")).Check()));
    }
    /// <summary>
    /// Yields every descendant depth-first, each child before its own children, so a button nested
    /// inside panels is still found.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Control> Controls(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (Control d in Controls(child)) yield return d; } }
}
