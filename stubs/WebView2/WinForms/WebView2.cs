/*
 * Stand-in for the WebView2 browser engine's Windows Forms control, which exists only on Windows.
 * It hosts the stand-in CoreWebView2, passes its navigation events on and paints the current
 * address and load state in place of the page.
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
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) {
                CoreWebView2 = environment.CreateCoreWebView2();
                CoreWebView2.NavigationStarting += (sender, e) => NavigationStarting?.Invoke(this, e);
                CoreWebView2.NavigationCompleted += (sender, e) => NavigationCompleted?.Invoke(this, e);
                CoreWebView2.StateChanged += delegate { Invalidate(); };
            }
            return Task.FromResult(0);
        }

        public Task<string> ExecuteScriptAsync(string javaScript) { return CoreWebView2.ExecuteScriptAsync(javaScript); }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (CoreWebView2 == null) { return; }
            TextRenderer.DrawText(e.Graphics, CoreWebView2.Source + "\n" + CoreWebView2.State, Font, new Rectangle(20, 60, Width - 40, Height - 80), Color.White, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
