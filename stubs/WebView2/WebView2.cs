/*
 * Stand-in for the WebView2 browser control and the checker page it would show, for machines
 * without the WebView2 runtime. The top line shows the address navigated to, each message posted
 * to the page is listed as a line of text, and the bottom box sends a typed JSON message to the
 * host with Enter, as the page would.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal readonly TextBox Address = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        internal readonly ListBox Messages = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, IntegralHeight = false, BackColor = SystemColors.Window };
        private readonly TextBox _input = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(Messages);
            Controls.Add(Address);
            Controls.Add(_input);
            _input.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                CoreWebView2.Send(_input.Text);
                _input.Clear();
            };
        }

        public Color DefaultBackgroundColor { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The browser starts in the background, so the caller resumes only after this returns.
            await Task.Yield();
            CoreWebView2 ??= new CoreWebView2(this);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view) => _view = view;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            _view.Address.Text = uri;
            _view.Messages.Items.Clear();
            // The page loads after the call returns, as in a browser.
            _view.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => _view.Messages.Items.Add(webMessageAsJson);

        internal void Send(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }
}
