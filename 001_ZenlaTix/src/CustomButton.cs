/*
 * A Button that carries a two-way bindable DrawCircle flag; nothing shown here draws with it, and
 * each new instance sets the flag to false.
 */
using Xamarin.Forms;

namespace ZenlaTix
{
    public class CustomButton : Button
	{
        public CustomButton()
        {
            DrawCircle = false;
        }

        public static readonly BindableProperty DrawCircleProperty = BindableProperty.Create("DrawCircle", typeof(bool), typeof(CustomTimePicker), true, BindingMode.TwoWay);
        public bool DrawCircle
        {
            get { return (bool)GetValue(DrawCircleProperty); }
            set { SetValue(DrawCircleProperty, value); }
        }
    }
}
