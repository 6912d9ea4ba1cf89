/*
 * Registers a native Android WebView renderer for HybridWebView. It only passes the context to
 * ViewRenderer and adds no behavior of its own.
 */
using Android.Content;
using Android.Runtime;
using Android.Views.InputMethods;
using Android.Webkit;
using ZenlaTix.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Graphics;

[assembly: ExportRenderer(typeof(ZenlaTix.HybridWebView), typeof(ZenlaTix.Droid.HybridWebViewRenderer))]

namespace ZenlaTix.Droid
{
    public class HybridWebViewRenderer : ViewRenderer<HybridWebView, Android.Webkit.WebView>
    {
        public HybridWebViewRenderer(Android.Content.Context context) : base(context)
        {
        }
    }
}
