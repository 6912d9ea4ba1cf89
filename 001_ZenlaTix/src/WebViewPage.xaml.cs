/*
 * Shows a web page titled by the caller, passing the POST pairs and the URL, wrapped as a
 * UrlWebViewSource, to the stack control.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebViewPage : ContentPage
    {
        public WebViewPage(string source,
            System.Collections.Generic.KeyValuePair<string, string>[] postData, string title)
        {
            InitializeComponent();
            Title = title;
            stack.PostData = postData;
            var sourceObject = new UrlWebViewSource();
            sourceObject.Url = source;
            stack.Source = sourceObject;
        }
    }
}
