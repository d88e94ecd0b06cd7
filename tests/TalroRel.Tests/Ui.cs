using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using TalroRel;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TalroRel.Tests;

/// <summary>
/// Starts the forms as Program.Main does, on the test's own thread, with a per-user config folder
/// of the test's own, and pumps the message loop.
/// </summary>
internal sealed class Ui : IDisposable
{
    public readonly SplashForm Splash;
    public readonly MainForm Form;
    public readonly List<string> MessageBoxes = new();
    private readonly System.Windows.Forms.Timer _answerer = new() { Interval = 50 };
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "talrorel-test-" + Guid.NewGuid().ToString("N"));

    public Ui(Action<string>? prepareConfigDir = null, bool show = true)
    {
        Directory.CreateDirectory(Path.Combine(_dataHome, "TalroRel"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        prepareConfigDir?.Invoke(Path.Combine(_dataHome, "TalroRel"));
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Answers each message box with OK and keeps its caption and text (Mono's message box draws
        // the text itself and keeps it in a field).
        _answerer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                var text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box);
                MessageBoxes.Add(box.Text + "\n" + text);
                box.Close();
            }
        };
        _answerer.Start();

        Splash = new SplashForm("1.0.0");
        Splash.Show();
        Application.DoEvents();
        Form = new MainForm(Splash);
        if (show) Form.Show();
    }

    public WebView2 Web => All<WebView2>(Form).Single();

    public string Status => All<StatusStrip>(Form).Single().Items[0].Text;

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => All<T>(c).Prepend(c)).OfType<T>();

    public Button PanelButton(string text) => All<Button>(Form).Single(b => b.Text == text);

    public ToolStripMenuItem MenuItem(string menu, string item) =>
        Form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Single(m => m.Text == menu)
            .DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == item);

    public void PumpUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30))
                throw new TimeoutException("The form did not reach the expected state.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Pumps until the first navigation, the live home, has failed and the offline panel shows.
    /// </summary>
    public void PumpUntilOffline() => PumpUntil(() => Status == "Offline");

    public void Dispose()
    {
        _answerer.Dispose();
        if (!Form.IsDisposed) Form.Close();
        Application.DoEvents();
        Directory.Delete(_dataHome, true);
    }
}
