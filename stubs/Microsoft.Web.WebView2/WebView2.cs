// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the Edge WebView2 browser control).
// A plain control that draws nothing; see Core.cs for what initialisation and navigation do.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control, ISupportInitialize
{
    private Uri? _source;

    public CoreWebView2? CoreWebView2 { get; private set; }

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public bool AllowExternalDrop { get; set; } = true;

    public CoreWebView2CreationProperties? CreationProperties { get; set; }

    public Color DefaultBackgroundColor { get; set; } = Color.White;

    public double ZoomFactor { get; set; } = 1d;

    // Before initialisation the address is kept and loaded once CoreWebView2 exists.
    public Uri? Source
    {
        get => _source;
        set
        {
            _source = value ?? throw new ArgumentNullException(nameof(value));
            Navigate();
        }
    }

    // Completes on a later turn of the caller's message loop, as the real control does.
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null)
            return;

        await Task.Yield();
        if (CoreWebView2 is not null)
            return;

        CoreWebView2 = new CoreWebView2(() => IsDisposed);
        if (_source is not null)
            Navigate();
    }

    public void NavigateToString(string htmlContent) => Navigate();

    private void Navigate()
    {
        CoreWebView2?.Navigate(e => NavigationCompleted?.Invoke(this, e));
    }

    public void BeginInit() { }

    public void EndInit() { }
}
