/*
 * Stand-in for the WebView2 browser core (Microsoft.Web.WebView2.Core), not the browser: built instead of the
 * Microsoft.Web.WebView2 package with -p:WebView2StandIn=true, with only the members MainForm calls. It renders
 * nothing. Page messages are read as JSON lines from standard input: each line is what the page posted, as JSON
 * (an object, or a string holding the JSON object), and raises WebMessageReceived on the UI thread. Every message
 * posted to the page is written to standard output as one JSON line.
 */
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null, string? language = null,
        string? targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
        List<object>? customSchemeRegistrations = null) { }
}

public class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        => Task.FromResult(new CoreWebView2Environment());
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
}

public class CoreWebView2
{
    private static readonly object OutLock = new();
    private readonly SynchronizationContext _ui;
    private Thread? _reader;

    internal CoreWebView2(SynchronizationContext ui) => _ui = ui;

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    // Never raised: the stand-in opens no windows and has no browser process to fail.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed { add { } remove { } }

    // Nothing is served: the page is the standard input and output.
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

    public void Reload() => Navigate(Source);

    public void PostWebMessageAsJson(string webMessageAsJson) => WriteLine(webMessageAsJson);

    // Navigation always succeeds (unless NavigationStarting cancels it); once the page has "loaded",
    // standard input is read as the page's messages.
    internal void Navigate(string uri) => _ui.Post(_ =>
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        Source = uri;
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        if (_reader is not null) return;
        _reader = new Thread(ReadMessages) { IsBackground = true, Name = "WebView2 stand-in stdin" };
        _reader.Start();
    }, null);

    private void ReadMessages()
    {
        string? line;
        while ((line = Console.In.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var args = new CoreWebView2WebMessageReceivedEventArgs(line.Trim());
            _ui.Post(_ => WebMessageReceived?.Invoke(this, args), null);
        }
    }

    private static void WriteLine(string json)
    {
        lock (OutLock)
        {
            Console.Out.WriteLine(json);
            Console.Out.Flush();
        }
    }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

    public string WebMessageAsJson { get; }

    // As in the browser: the posted value when the page posted a string, else an ArgumentException.
    public string TryGetWebMessageAsString()
    {
        using var doc = JsonDocument.Parse(WebMessageAsJson);
        return doc.RootElement.ValueKind == JsonValueKind.String
            ? doc.RootElement.GetString()!
            : throw new ArgumentException("The message posted is not a string.");
    }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
    public bool IsSuccess { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    private CoreWebView2NewWindowRequestedEventArgs() { }
    public string Uri { get; } = "";
    public bool Handled { get; set; }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    private CoreWebView2ProcessFailedEventArgs() { }
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}
