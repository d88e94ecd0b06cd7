// Stand-in for the Microsoft Edge WebView2 runtime, which these machines lack: it fetches a page with
// an HTTP GET and hands its body on as text; it runs no page scripts. Not the real runtime.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
    {
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class CoreWebView2
{
    private static readonly HttpClient Http = new();
    private readonly Action<string> _show;

    internal CoreWebView2(Action<string> show)
    {
        _show = show;
    }

    public CoreWebView2Settings Settings { get; } = new();

    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

#pragma warning disable CS0067 // Nothing raises it: the stand-in runs no page scripts.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067

    /// <summary>
    /// The public Navigate throws ArgumentException for a malformed URI; here any string is
    /// accepted, and a bad one only ends as a failed NavigationCompleted.
    /// </summary>
    public void Navigate(string uri)
    {
        Source = uri;
        NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri));
        _ = LoadAsync(uri);
    }

    public void Reload() => Navigate(Source);

    /// <summary>
    /// Continues on the caller's (UI) thread, so NavigationCompleted is raised there.
    /// </summary>
    private async Task LoadAsync(string uri)
    {
        string body;
        bool success;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
            using var response = await Http.SendAsync(request);
            body = await response.Content.ReadAsStringAsync();
            success = response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // Not resolved, refused or not an HTTP address.
            body = "";
            success = false;
        }
        _show(body);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
    }
}

public class CoreWebView2Settings
{
    /// <summary>
    /// A fixed string, whereas the real runtime defaults to its own browser's user-agent.
    /// </summary>
    public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36";
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }

    public bool Handled { get; set; }
}
