// Stand-in for the Microsoft Edge WebView2 runtime, which these machines lack: a plain control that
// shows a fetched page's body as text, so that MainForm's own code runs here. Not the real control.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly TextBox _text = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
    private double _zoomFactor = 1.0;

    public WebView2()
    {
        Controls.Add(_text);
    }

    /// <summary>
    /// Null until EnsureCoreWebView2Async has completed.
    /// </summary>
    public CoreWebView2 CoreWebView2 { get; private set; }

    public double ZoomFactor
    {
        get => _zoomFactor;
        set
        {
            _zoomFactor = value;
            _text.Font = new Font(Font.FontFamily, Math.Max(1f, (float)(Font.Size * value)));
        }
    }

    /// <summary>
    /// Mono lays out the text area again once the control is shown, or it keeps one line's height.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        PerformLayout();
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(text => _text.Text = text);
        return Task.CompletedTask;
    }
}
