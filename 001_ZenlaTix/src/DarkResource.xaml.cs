/*
 * Code-behind for a Xamarin.Forms resource dictionary whose entries come from its paired XAML.
 */
namespace ZenlaTix {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class DarkResource : global::Xamarin.Forms.ResourceDictionary {
        
        public DarkResource() {
            // Fills the dictionary from the XAML; without this call it stays empty.
            this.InitializeComponent();
        }
    }
}
