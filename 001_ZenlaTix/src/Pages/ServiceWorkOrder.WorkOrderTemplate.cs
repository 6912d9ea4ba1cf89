/*
 * Builds, in code rather than XAML, the list cell for a service work order. Each cell is a styled
 * frame around a vertical stack of date, code and description labels, followed by a quantity row
 * and a right-aligned extended-price row. Visibility of the date label and of both rows follows
 * bound values through converters that FindConverter looks up by key, first in the page's
 * resources and then in the application's.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class ServiceWorkOrder : ContentPage, ILifetimePage
    {
        // Builds the cell shown for each service call in the list
        private DataTemplate CreateWorkOrderTemplate()
        {
            // The factory runs once for every cell the list creates, so each cell gets its own
            // controls, and the bindings resolve against that cell's item.
            return new DataTemplate(() =>
            {
                var frame = new Frame();
                // A dynamic resource keeps the style tied to its key, so replacing
                // "CustomFrameStyle" later restyles cells that already exist.
                frame.SetDynamicResource(VisualElement.StyleProperty, "CustomFrameStyle");

                var stack = new StackLayout();
                stack.SetDynamicResource(VisualElement.StyleProperty, "VerticalStackStyle");
                stack.Margin = new Thickness(5, 0, 0, 0);

                var lblDate = new Label();
                // "{0:d}" is the current culture's short date pattern, so only the date part is
                // shown.
                lblDate.SetBinding(Label.TextProperty, new Binding("TransDate", stringFormat: "{0:d}"));
                lblDate.SetDynamicResource(VisualElement.StyleProperty, "CustomHeaderStyle");
                // If no converter is found under "vtbc", null is passed and the binding uses
                // HasDate unconverted.
                lblDate.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasDate", converter: FindConverter("vtbc")));
                stack.Children.Add(lblDate);

                var lblCode = new Label();
                lblCode.SetBinding(Label.TextProperty, new Binding("Code"));
                lblCode.SetDynamicResource(VisualElement.StyleProperty, "CustomHeaderStyle");
                stack.Children.Add(lblCode);

                var lblDescription = new Label();
                lblDescription.SetBinding(Label.TextProperty, new Binding("Description"));
                lblDescription.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                stack.Children.Add(lblDescription);

                var qtyStack = new StackLayout { Orientation = StackOrientation.Horizontal };
                // The row's visibility is derived from Project through the converter keyed
                // "vtbci".
                qtyStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("Project", converter: FindConverter("vtbci")));

                var lblQtyCaption = new Label();
                // The caption is translated once, when the cell is built, with no service
                // provider. It is plain text rather than a binding, so it does not change with the
                // item.
                lblQtyCaption.Text = (string)new TranslateExtension { Text = "sQuantity_colon" }.ProvideValue(null);
                lblQtyCaption.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                qtyStack.Children.Add(lblQtyCaption);

                var lblQty = new Label();
                // "{0:N}" adds group separators and two decimals; for example, 1234.5 shows as
                // 1,234.50 under en-US.
                lblQty.SetBinding(Label.TextProperty, new Binding("Qty", stringFormat: "{0:N}"));
                lblQty.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                qtyStack.Children.Add(lblQty);
                stack.Children.Add(qtyStack);

                var priceStack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.EndAndExpand };
                priceStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("ProjTran", converter: FindConverter("vtbci")));

                var lblPriceCaption = new Label();
                lblPriceCaption.Text = (string)new TranslateExtension { Text = "sExtendedPrice_colon" }.ProvideValue(null);
                lblPriceCaption.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                lblPriceCaption.HorizontalTextAlignment = TextAlignment.End;
                priceStack.Children.Add(lblPriceCaption);

                var lblExtPrice = new Label();
                // "{0:c}" uses the current culture's currency symbol and format.
                lblExtPrice.SetBinding(Label.TextProperty, new Binding("ExtPrice", stringFormat: "{0:c}"));
                lblExtPrice.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                lblExtPrice.HorizontalTextAlignment = TextAlignment.End;
                priceStack.Children.Add(lblExtPrice);
                stack.Children.Add(priceStack);

                frame.Content = stack;
                return new ViewCell { View = frame };
            });
        }

        private IValueConverter FindConverter(string key)
        {
            // The page is checked first, so a page entry overrides an application entry with the
            // same key. A found value that is not an IValueConverter returns null instead of
            // falling through to the application.
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value as IValueConverter;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            // Returns null when neither dictionary holds the key.
            return null;
        }
    }
}
