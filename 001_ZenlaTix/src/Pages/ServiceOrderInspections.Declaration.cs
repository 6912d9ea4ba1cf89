using ZenlaTix.Interfaces;
using ZenlaTix.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages;

public partial class ServiceOrderInspections : ContentPage, ILifetimePage
{
}
