/*
 * Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), not the browser: a plain Control
 * that draws nothing, with only the members MainForm calls. Its CoreWebView2 (see CoreWebView2.cs) talks to the
 * page through standard input and output.
 */
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Uri _source = null!;

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public bool AllowExternalDrop { get; set; } = true;

    // Setting Source navigates (and starts the core first, as the browser does).
    public Uri Source
    {
        get => _source;
        set
        {
            _source = value;
            if (value is null) return;
            CoreWebView2 ??= new CoreWebView2(SynchronizationContext.Current ?? new SynchronizationContext());
            CoreWebView2.Navigate(value.ToString());
        }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(SynchronizationContext.Current ?? new SynchronizationContext());
        return Task.CompletedTask;
    }
}
