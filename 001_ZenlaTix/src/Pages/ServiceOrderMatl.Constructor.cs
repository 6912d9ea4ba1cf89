/*
 * Builds a Xamarin.Forms content page whose layout comes from compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class ServiceOrderMatl : ContentPage, ILifetimePage
    {
        public ServiceOrderMatl()
        {
            // Creates the XAML-declared controls; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
