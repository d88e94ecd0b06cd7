/*
 * Starts the Windows Forms application. It shows the splash, pumps pending messages once with
 * DoEvents so the splash can paint, then runs MainForm with the splash handed in for it to close.
 * AppVersion is read once from the assembly as major.minor.build, falling back to 1.0.0, and a
 * startup exception becomes an error dialog.
 */
using System;
using System.Windows.Forms;

namespace TalroRel;

internal static class Program
{
    public const string AppName = "TALROREL";
    public static readonly string AppVersion = ResolveVersion();

    private static string ResolveVersion()
    {
        try
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (v != null)
                return v.Major + "." + v.Minor + "." + v.Build;
        }
        catch { }
        return "1.0.0";
    }

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            var splash = new SplashForm(AppVersion);
            splash.Show();
            Application.DoEvents();
            Application.Run(new MainForm(splash));
        }
        catch (Exception ex)
        {
            MessageBox.Show("TALROREL failed to start:" + Environment.NewLine + Environment.NewLine + ex.Message,
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
