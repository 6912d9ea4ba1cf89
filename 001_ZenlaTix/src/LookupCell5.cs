/*
 * Builds a list cell that shows up to five caption and value pairs from the bound item, read by
 * name from label1 to label5, field1 to field5 and orientation. Each pair's visibility follows its
 * caption through ValueToBooleanConverter, and each pair is a zero-spacing stack whose direction
 * the item sets. The five pairs are stacked with the fifth on top, then the first to fourth,
 * inside a styled Frame that becomes the cell's view. Styles come from
 * Application.Current.Resources when each cell is constructed.
 */
using Xamarin.Forms;

namespace ZenlaTix
{

    public class LookupCell5 : ViewCell
    {
        public LookupCell5()
        {
            // Value labels cut overlong text with an ellipsis at the end; caption labels below use
            // NoWrap instead, so they are clipped rather than truncated.
            Label lblField1 = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // Paths are plain strings resolved against whatever object the cell is bound to; a
            // missing property leaves the label without text.
            lblField1.SetBinding(Label.TextProperty, "field1");

            Label lblField2 = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            lblField2.SetBinding(Label.TextProperty, "field2");

            Label lblField3 = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            lblField3.SetBinding(Label.TextProperty, "field3");

            Label lblField4 = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            lblField4.SetBinding(Label.TextProperty, "field4");

            Label lblField5 = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            lblField5.SetBinding(Label.TextProperty, "field5");

            Label lblLabel1 = new Label
            {
                LineBreakMode = LineBreakMode.NoWrap
            };
            lblLabel1.SetBinding(Label.TextProperty, "label1");

            Label lblLabel2 = new Label
            {
                LineBreakMode = LineBreakMode.NoWrap
            };
            lblLabel2.SetBinding(Label.TextProperty, "label2");

            Label lblLabel3 = new Label
            {
                LineBreakMode = LineBreakMode.NoWrap
            };
            lblLabel3.SetBinding(Label.TextProperty, "label3");

            Label lblLabel4 = new Label
            {
                LineBreakMode = LineBreakMode.NoWrap
            };
            lblLabel4.SetBinding(Label.TextProperty, "label4");

            Label lblLabel5 = new Label
            {
                LineBreakMode = LineBreakMode.NoWrap
            };
            lblLabel5.SetBinding(Label.TextProperty, "label5");

            // Both labels of a pair bind visibility to the caption path, not the value path, so a
            // value whose caption converts to false is hidden even when it has text.
            lblField1.SetBinding(Label.IsVisibleProperty, "label1", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel1.SetBinding(Label.IsVisibleProperty, "label1", BindingMode.OneWay, new ValueToBooleanConverter());
            lblField2.SetBinding(Label.IsVisibleProperty, "label2", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel2.SetBinding(Label.IsVisibleProperty, "label2", BindingMode.OneWay, new ValueToBooleanConverter());
            lblField3.SetBinding(Label.IsVisibleProperty, "label3", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel3.SetBinding(Label.IsVisibleProperty, "label3", BindingMode.OneWay, new ValueToBooleanConverter());
            lblField4.SetBinding(Label.IsVisibleProperty, "label4", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel4.SetBinding(Label.IsVisibleProperty, "label4", BindingMode.OneWay, new ValueToBooleanConverter());
            lblField5.SetBinding(Label.IsVisibleProperty, "label5", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel5.SetBinding(Label.IsVisibleProperty, "label5", BindingMode.OneWay, new ValueToBooleanConverter());

            // These lookups run for every cell, so the style keys must already exist in the
            // application resources; the as-cast yields null if an entry is not a Style.
            lblLabel1.Style = (Application.Current.Resources["CustomLabelCaptionStyle"] as Style);
            lblLabel2.Style = (Application.Current.Resources["CustomLabelCaptionStyle"] as Style);
            lblLabel3.Style = (Application.Current.Resources["CustomLabelCaptionStyle"] as Style);
            lblLabel4.Style = (Application.Current.Resources["CustomLabelCaptionStyle"] as Style);
            lblLabel5.Style = (Application.Current.Resources["CustomLabelCaptionStyle"] as Style);
            lblField1.Style = (Application.Current.Resources["CustomLabelStyle"] as Style);
            lblField2.Style = (Application.Current.Resources["CustomLabelStyle"] as Style);
            lblField3.Style = (Application.Current.Resources["CustomLabelStyle"] as Style);
            lblField4.Style = (Application.Current.Resources["CustomLabelStyle"] as Style);
            lblField5.Style = (Application.Current.Resources["CustomLabelStyle"] as Style);

            // Only value labels get a 12-unit left margin: a gap after the caption when the pair
            // is horizontal, an indent under it when vertical.
            lblField1.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            lblField2.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            lblField3.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            lblField4.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            lblField5.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);

            // Caption comes before value in each pair.
            StackLayout stackLayout1 = new StackLayout
            {
                Children =
                {
                    lblLabel1,
                    lblField1
                }
            };
            // Each item's orientation value picks side by side or stacked for this pair; the other
            // four pairs bind the same path, so all five share it.
            stackLayout1.SetBinding(StackLayout.OrientationProperty, "orientation");
            // Zero spacing leaves the value label's margin as the only separation inside a pair.
            stackLayout1.Spacing = 0;

            StackLayout stackLayout2 = new StackLayout
            {
                Children =
                {
                    lblLabel2,
                    lblField2
                }
            };
            stackLayout2.SetBinding(StackLayout.OrientationProperty, "orientation");
            stackLayout2.Spacing = 0;

            StackLayout stackLayout3 = new StackLayout
            {
                Children =
                {
                    lblLabel3,
                    lblField3
                }
            };
            stackLayout3.SetBinding(StackLayout.OrientationProperty, "orientation");
            stackLayout3.Spacing = 0;

            StackLayout stackLayout4 = new StackLayout
            {
                Children =
                {
                    lblLabel4,
                    lblField4
                }
            };
            stackLayout4.SetBinding(StackLayout.OrientationProperty, "orientation");
            stackLayout4.Spacing = 0;

            StackLayout stackLayout5 = new StackLayout
            {
                Children =
                {
                    lblLabel5,
                    lblField5
                }
            };
            stackLayout5.SetBinding(StackLayout.OrientationProperty, "orientation");
            stackLayout5.Spacing = 0;

            // Pair five is placed first, above pairs one to four.
            StackLayout stackLayoutAll = new StackLayout
            {
                Children =
                {
                    stackLayout5,
                    stackLayout1,
                    stackLayout2,
                    stackLayout3,
                    stackLayout4
                }
            };

            // No spacing between pairs; hidden pairs take no room.
            stackLayoutAll.Spacing = 0;

            // Thickness order is left, top, right, bottom, giving 1 on the left and top, 5 on the
            // right and 3 below.
            Frame frame = new Frame
            {
                Margin = new Thickness(1, 1, 5, 3),
                Style = (Application.Current.Resources["CustomFrameStyle"] as Style),
                Content = stackLayoutAll,
            };

            View = frame;
        }
    }
}
