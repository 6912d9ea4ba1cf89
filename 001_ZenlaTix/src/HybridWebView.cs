using System.Collections.Generic;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Web view whose Source page is requested with PostData as its form fields.
    /// </summary>
    public class HybridWebView : WebView
    {
        public static readonly BindableProperty PostDataProperty = BindableProperty.Create("PostData", typeof(KeyValuePair<string, string>[]), typeof(HybridWebView), null, BindingMode.OneWay);
        public KeyValuePair<string, string>[] PostData
        {
            get { return (KeyValuePair<string, string>[])GetValue(PostDataProperty); }
            set { SetValue(PostDataProperty, value); }
        }
    }
}
