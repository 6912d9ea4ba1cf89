/*
 * Code-behind for a XAML resource dictionary whose markup is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DefaultResource : ResourceDictionary
    {
        public DefaultResource()
        {
            // Loads the XAML-declared entries into this dictionary.
            InitializeComponent();
        }
    }
}
