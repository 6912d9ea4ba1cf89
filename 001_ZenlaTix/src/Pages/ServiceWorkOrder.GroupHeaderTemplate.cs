/*
 * Builds the header cell for a grouped list: a horizontal strip whose single label shows the
 * group's Key1 value, with colours and style taken from dynamic resources so theme changes reach
 * existing headers.
 */
using System;
using Xamarin.Forms;
using System.Web;
using System.Net.Http;
using Xamarin.Forms.Xaml;




namespace ZenlaTix.Pages
{
    public partial class ServiceWorkOrder : ContentPage, ILifetimePage
    {
        private DataTemplate CreateGroupHeaderTemplate()
        {
            // The factory runs once per created header cell, so every header gets its own stack
            // and label instead of sharing view instances.
            return new DataTemplate(() =>
            {
                var stack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 4,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                stack.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryBackground");

                var typeLabel = new Label
                {
                    StyleId = "Type",
                    VerticalOptions = LayoutOptions.Center
                };
                // Key1 is resolved against the cell's binding context, the group object.
                typeLabel.SetBinding(Label.TextProperty, "Key1");
                typeLabel.SetDynamicResource(Label.TextColorProperty, "PrimaryForeground");
                typeLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomHeaderStyle");
                typeLabel.Margin = new Thickness(5, 0, 0, 0);

                stack.Children.Add(typeLabel);

                return new ViewCell { View = stack };
            });
        }
    }
}
