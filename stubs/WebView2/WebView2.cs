// Stand-in for the Microsoft Edge WebView2 runtime's WinForms control (Microsoft.Web.WebView2.WinForms).
// It shows the current address, the document's title and a log of what the app posts to the page,
// and one text box that is the page's side: a JSON message typed there (Enter) is posted to the app.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    readonly Label _address = new() { Dock = DockStyle.Top, Height = 20, UseMnemonic = false };
    readonly Label _title = new() { Dock = DockStyle.Top, Height = 20, UseMnemonic = false };
    readonly ListBox _log = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    readonly TextBox _page = new() { Dock = DockStyle.Bottom };

    public WebView2()
    {
        Controls.Add(_log);
        Controls.Add(_page);
        Controls.Add(_title);
        Controls.Add(_address);
        _page.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
            e.SuppressKeyPress = true;
            CoreWebView2.PostFromPage(_page.Text);
            _page.Clear();
        };
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set
        {
            BackColor = value;
            ForeColor = value.GetBrightness() < 0.5 ? Color.Gainsboro : Color.Black;
        }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return Task.CompletedTask;
        CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment(),
            action => { if (IsHandleCreated) BeginInvoke(action); else action(); });
        CoreWebView2.Changed += () =>
        {
            _address.Text = CoreWebView2.Source;
            _title.Text = CoreWebView2.DocumentTitle;
            for (var i = _log.Items.Count; i < CoreWebView2.Posted.Count; i++) _log.Items.Add(CoreWebView2.Posted[i]);
        };
        return Task.CompletedTask;
    }
}
