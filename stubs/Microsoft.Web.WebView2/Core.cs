// Stand-in for Microsoft.Web.WebView2.Core (the Edge WebView2 browser engine, Windows only).
// Only the members KayakAudioguide calls. No page is loaded or run: initialisation and every
// navigation succeed (NavigationCompleted is raised later on the caller's thread, IsSuccess=true),
// scripts are accepted and answer "null", and the page never posts a message.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    public static string GetAvailableBrowserVersionString() => "0.0.0.0-stand-in";

    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null,
        string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null)
        => Task.FromResult(new CoreWebView2Environment());
}

public class CoreWebView2EnvironmentOptions { }

public class CoreWebView2CreationProperties { }

public class CoreWebView2
{
    private readonly Func<bool> _closed;

    internal CoreWebView2(Func<bool> closed) => _closed = closed;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    // Any navigation (URI or HTML string) completes successfully, after the caller returns.
    internal void Navigate(Action<CoreWebView2NavigationCompletedEventArgs>? alsoRaise)
    {
        var context = SynchronizationContext.Current ?? new SynchronizationContext();
        context.Post(_ =>
        {
            if (_closed()) return;
            var args = new CoreWebView2NavigationCompletedEventArgs(true);
            NavigationCompleted?.Invoke(this, args);
            alsoRaise?.Invoke(args);
        }, null);
    }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

    public string WebMessageAsJson { get; }
}
