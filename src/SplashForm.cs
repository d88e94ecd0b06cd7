/*
 * Builds a borderless, centred startup window without a taskbar entry. It shows the title, a
 * tagline and a "Starting…" line with the version passed in, and MainForm closes it once browser
 * initialisation succeeds or fails.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalroRel;

public class SplashForm : Form
{
    public SplashForm(string version)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        Size = new Size(420, 260);
        BackColor = Color.FromArgb(15, 23, 42);
        DoubleBuffered = true;

        var title = new Label
        {
            Text = "TALROREL",
            Font = new Font("Segoe UI", 22, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 120,
            TextAlign = ContentAlignment.BottomCenter,
            BackColor = Color.Transparent,
        };
        var tagline = new Label
        {
            Text = "Loan management system",
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.FromArgb(148, 163, 184),
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 28,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
        };
        var ver = new Label
        {
            Text = "Starting…   v" + version,
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.FromArgb(100, 116, 139),
            AutoSize = false,
            Dock = DockStyle.Bottom,
            Height = 40,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
        };
        Controls.Add(tagline);
        Controls.Add(title);
        // Docking lays out from the last-added control back, so ver takes the bottom edge, title
        // takes the top and tagline sits below it.
        Controls.Add(ver);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.FromArgb(34, 197, 142), 3);
        // The rectangle is inset by one pixel and shrunk by three so the 3-pixel pen stays inside
        // the client area; at 420×260 it spans 417×257 from (1,1).
        e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
    }
}
