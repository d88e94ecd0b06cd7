/*
 * Drives SplashForm and MainForm through the Ui helper, pumping the message loop until an expected
 * status text appears. The live home never resolves, so most tests begin with the offline panel
 * showing and then use its buttons and the menus. The browser is the WebView2 control from the
 * stubs folder, so a page is read back as text from its inner control. NewWindowRequested has to
 * be raised by reflection. Status texts, menu captions and button captions are matched exactly, so
 * changing any of them breaks these tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace TalroRel.Tests;

/// <summary>
/// The jobs of the main window, run through SplashForm and MainForm as the program starts them. The
/// live site does not resolve here, so the first navigation fails.
/// </summary>
public class MainFormTests
{
    /// <summary>
    /// MainForm's first navigation target; it shows up as Source after the failure and as the URI
    /// of later live navigations.
    /// </summary>
    private const string LiveHome = "https://loans.lending.example/";

    [Fact]
    public void Start_ShowsMainWindowAndClosesSplashOnceBrowserIsReady()
    {
        using var ui = new Ui();
        // Status leaves "Connecting…" once the browser is set up, which is also when the splash
        // should be closed.
        ui.PumpUntil(() => ui.Status != "Connecting…");

        Assert.True(ui.Splash.IsDisposed);
        Assert.Equal("TALROREL v1.0.0", ui.Form.Text);
        Assert.Equal(new[] { "File", "View", "Help" }, ui.Form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
    }

    [Fact]
    public void FailedLiveNavigation_CoversBrowserWithOfflinePanel()
    {
        using var ui = new Ui();
        ui.PumpUntilOffline();

        // Climbs from the button to the panel, so this depends on how deeply the button is nested.
        var panel = ui.PanelButton("Work offline").Parent.Parent.Parent;
        Assert.True(panel.Visible);
        // Index 0 is the front of the z-order, so the panel covers the browser.
        Assert.Equal(0, ui.Form.Controls.GetChildIndex(panel));
        Assert.Equal(LiveHome, ui.Web.CoreWebView2.Source);
    }

    [Fact]
    public void RetryConnection_NavigatesTheFailedLiveUrlAgain()
    {
        using var ui = new Ui();
        ui.PumpUntilOffline();
        string? started = null;
        // Attached after the failure, so only the retry's navigation is recorded.
        ui.Web.CoreWebView2.NavigationStarting += (_, e) => started = e.Uri;

        ui.PanelButton("Retry connection").PerformClick();

        Assert.Equal(LiveHome, started);
    }

    [Fact]
    public void WorkOffline_ShowsTheBundledPageFromTheLocalServerUntilTheFormCloses()
    {
        using var ui = new Ui();
        ui.PumpUntilOffline();

        ui.PanelButton("Work offline").PerformClick();
        ui.PumpUntil(() => ui.Status == "Offline — read-only (last synced data)");
        // The offline server is expected on port 7744 of localhost.
        Assert.StartsWith("http://localhost:7744/", ui.Web.CoreWebView2.Source);
        // The stub writes the fetched page body into its text box, Controls[0].
        Assert.Contains("Offline test page", ui.Web.Controls[0].Text);

        // Back to the failing live site, then offline again: the running server is reused.
        ui.MenuItem("File", "Go online (home)").PerformClick();
        ui.PumpUntilOffline();
        ui.PanelButton("Work offline").PerformClick();
        ui.PumpUntil(() => ui.Status == "Offline — read-only (last synced data)");

        // Binding 7744 afterwards only succeeds if closing the form stopped the server.
        ui.MenuItem("File", "Exit").PerformClick();
        Assert.True(ui.Form.IsDisposed);
        var port = new TcpListener(System.Net.IPAddress.Loopback, 7744);
        port.Start();
        port.Stop();
    }

    [Fact]
    public void FileMenu_ReloadsAndGoesHome()
    {
        using var ui = new Ui();
        ui.PumpUntilOffline();
        var started = new System.Collections.Generic.List<string>();
        ui.Web.CoreWebView2.NavigationStarting += (_, e) => started.Add(e.Uri);

        ui.MenuItem("File", "Reload").PerformClick();
        ui.MenuItem("File", "Go online (home)").PerformClick();

        // Reload navigates the current Source, which after the failure is the live home, so both
        // items start the same URL.
        Assert.Equal(new[] { LiveHome, LiveHome }, started);
        // No pumping happens after the clicks, so the new failures have not yet brought the panel
        // back.
        Assert.False(ui.PanelButton("Work offline").Visible);
    }

    [Fact]
    public void ViewMenu_ZoomsInStepsOnlyOnceTheBrowserIsReady()
    {
        // The form is not shown, so the browser is not ready and Zoom in must leave 1.0.
        using var ui = new Ui(show: false);
        ui.MenuItem("View", "Zoom in").PerformClick();
        Assert.Equal(1.0, ui.Web.ZoomFactor);
        ui.Form.Show();
        ui.PumpUntilOffline();

        ui.MenuItem("View", "Zoom in").PerformClick();
        // Steps of 0.1: one zoom in gives 1.1, and two zoom outs from there give 0.9; comparing to
        // six digits absorbs floating-point error.
        Assert.Equal(1.1, ui.Web.ZoomFactor, 6);
        ui.MenuItem("View", "Zoom out").PerformClick();
        ui.MenuItem("View", "Zoom out").PerformClick();
        Assert.Equal(0.9, ui.Web.ZoomFactor, 6);
        ui.MenuItem("View", "Reset zoom").PerformClick();
        Assert.Equal(1.0, ui.Web.ZoomFactor);
    }

    [Fact]
    public void HelpAbout_ShowsNameVersionAndCopyright()
    {
        using var ui = new Ui();
        ui.PumpUntilOffline();

        ui.MenuItem("Help", "About").PerformClick();

        // Each entry is the caption, a newline, then the text.
        Assert.Equal("About\nTALROREL v1.0.0\n\nLoan management system.\n(c) 2026 TALROREL", ui.MessageBoxes.Single());
    }

    [Fact]
    public void NewWindowRequest_IsHandledInsteadOfOpeningAPopup_AndRunsNoLocalFile()
    {
        using var ui = new Ui();
        ui.PumpUntilOffline();
        var cw = ui.Web.CoreWebView2;
        // Only the declaring class can raise an event, so the handler delegate is read from its
        // backing field.
        var handlers = (Delegate)typeof(CoreWebView2).GetField("NewWindowRequested", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cw);
        CoreWebView2NewWindowRequestedEventArgs Request(string uri)
        {
            // The constructor is internal, so it is reached with NonPublic binding.
            var args = (CoreWebView2NewWindowRequestedEventArgs)Activator.CreateInstance(typeof(CoreWebView2NewWindowRequestedEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { uri }, null);
            handlers.DynamicInvoke(cw, args);
            return args;
        }

        Assert.True(Request("https://lending.example/loan").Handled);

        // A page asking for a local program must not get it run.
        string script = Path.GetTempFileName(), marker = script + ".ran";
        // The script creates the marker only if it runs; the chmod call assumes a Unix-like
        // system.
        File.WriteAllText(script, "#!/bin/sh\ntouch " + marker + "\n");
        System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
        Assert.True(Request(script).Handled);
        System.Threading.Thread.Sleep(500);
        // Half a second gives a started process time to create the marker.
        Assert.False(File.Exists(marker));
        File.Delete(script);
    }

    [Fact]
    public void BrowserSetupFailure_IsReportedAndClosesSplash()
    {
        // A file where the browser's data folder must go makes its setup fail.
        using var ui = new Ui(configDir => File.WriteAllText(Path.Combine(configDir, "webview2"), ""));
        ui.PumpUntil(() => ui.MessageBoxes.Count > 0);

        Assert.StartsWith("TALROREL\nWebView2 failed to initialise.", ui.MessageBoxes.Single());
        Assert.True(ui.Splash.IsDisposed);
        // The browser never became ready, so the status stays at its first text.
        Assert.Equal("Connecting…", ui.Status);
    }
}
