using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views.InputMethods;
using Android.Webkit;
using ZenlaTix.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Graphics;

namespace ZenlaTix.Droid
{
    /// <summary>
    /// Hosts a native WebView for HybridWebView; only the context-taking constructor is defined.
    /// </summary>
    public class HybridWebViewRenderer : ViewRenderer<HybridWebView, Android.Webkit.WebView>
    {
        public HybridWebViewRenderer(Android.Content.Context context) : base(context)
        {
        }
    }
}
