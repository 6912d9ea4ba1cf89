/*
 * Builds a list cell that shows up to five caption/value pairs inside a styled frame, with every
 * text, visibility and orientation value coming from bindings on the cell's BindingContext. Each
 * pair is a caption label and a value label in their own stack, and all five stacks share one
 * "orientation" property. The constructor reads styles from Application.Current.Resources, so
 * those style keys must already be registered before any cell is created, or the lookup fails.
 */
#nullable enable
using Xamarin.Forms;




namespace ZenlaTix
{
    public class LookupCell2 : Xamarin.Forms.ViewCell
    {
        /// <summary>
        /// The constructor builds the view tree only once per cell instance. Values arrive later,
        /// when the list sets the BindingContext, so a reused cell refreshes through its bindings
        /// rather than being rebuilt.
        /// </summary>
        public LookupCell2()
        {

            // Value labels use tail truncation, so long text ends in an ellipsis on one line
            // instead of making the row taller.
            var lbl1 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelStyle"], LineBreakMode = LineBreakMode.TailTruncation };
            var lbl2 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelStyle"], LineBreakMode = LineBreakMode.TailTruncation };
            var lbl3 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelStyle"], LineBreakMode = LineBreakMode.TailTruncation };
            var lbl4 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelStyle"], LineBreakMode = LineBreakMode.TailTruncation };
            var lbl5 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelStyle"], LineBreakMode = LineBreakMode.TailTruncation };

            // Caption labels use NoWrap, so a caption wider than its space is clipped rather than
            // wrapped onto a second line.
            var cap1 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelCaptionStyle"], LineBreakMode = LineBreakMode.NoWrap };
            var cap2 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelCaptionStyle"], LineBreakMode = LineBreakMode.NoWrap };
            var cap3 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelCaptionStyle"], LineBreakMode = LineBreakMode.NoWrap };
            var cap4 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelCaptionStyle"], LineBreakMode = LineBreakMode.NoWrap };
            var cap5 = new Xamarin.Forms.Label { Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomLabelCaptionStyle"], LineBreakMode = LineBreakMode.NoWrap };

            // The fieldN properties supply the values and the labelN properties supply the
            // captions. A bound item that lacks a property simply leaves that label's text unset.
            lbl1.SetBinding(Xamarin.Forms.Label.TextProperty, "field1");
            lbl2.SetBinding(Xamarin.Forms.Label.TextProperty, "field2");
            lbl3.SetBinding(Xamarin.Forms.Label.TextProperty, "field3");
            lbl4.SetBinding(Xamarin.Forms.Label.TextProperty, "field4");
            lbl5.SetBinding(Xamarin.Forms.Label.TextProperty, "field5");

            cap1.SetBinding(Xamarin.Forms.Label.TextProperty, "label1");
            cap2.SetBinding(Xamarin.Forms.Label.TextProperty, "label2");
            cap3.SetBinding(Xamarin.Forms.Label.TextProperty, "label3");
            cap4.SetBinding(Xamarin.Forms.Label.TextProperty, "label4");
            cap5.SetBinding(Xamarin.Forms.Label.TextProperty, "label5");

            // Both labels in a pair take their visibility from the caption property labelN, not
            // from fieldN, so the caption alone decides whether the whole pair is shown. Changing
            // this to fieldN would let a value show up with no caption beside it.
            lbl1.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label1", BindingMode.OneWay, new ValueToBooleanConverter()));
            cap1.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label1", BindingMode.OneWay, new ValueToBooleanConverter()));

            lbl2.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label2", BindingMode.OneWay, new ValueToBooleanConverter()));
            cap2.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label2", BindingMode.OneWay, new ValueToBooleanConverter()));

            lbl3.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label3", BindingMode.OneWay, new ValueToBooleanConverter()));
            cap3.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label3", BindingMode.OneWay, new ValueToBooleanConverter()));

            lbl4.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label4", BindingMode.OneWay, new ValueToBooleanConverter()));
            cap4.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label4", BindingMode.OneWay, new ValueToBooleanConverter()));

            lbl5.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label5", BindingMode.OneWay, new ValueToBooleanConverter()));
            cap5.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("label5", BindingMode.OneWay, new ValueToBooleanConverter()));

            // The 12-unit left margin sets the value apart from its caption. It gives a gap when
            // the pair sits side by side and an indent when the value sits below the caption.
            lbl1.Margin = new Thickness(12, 0, 0, 0);
            lbl2.Margin = new Thickness(12, 0, 0, 0);
            lbl3.Margin = new Thickness(12, 0, 0, 0);
            lbl4.Margin = new Thickness(12, 0, 0, 0);
            lbl5.Margin = new Thickness(12, 0, 0, 0);

            var stackH1 = new Xamarin.Forms.StackLayout() { Spacing = 0 };
            var stackH2 = new Xamarin.Forms.StackLayout() { Spacing = 0 };
            var stackH3 = new Xamarin.Forms.StackLayout() { Spacing = 0 };
            var stackH4 = new Xamarin.Forms.StackLayout() { Spacing = 0 };
            var stackH5 = new Xamarin.Forms.StackLayout() { Spacing = 0 };

            // Each pair stack reads the same "orientation" property, so one setting on the bound
            // item switches all five pairs between side-by-side and stacked at once.
            stackH1.SetBinding(Xamarin.Forms.StackLayout.OrientationProperty, "orientation");
            stackH2.SetBinding(Xamarin.Forms.StackLayout.OrientationProperty, "orientation");
            stackH3.SetBinding(Xamarin.Forms.StackLayout.OrientationProperty, "orientation");
            stackH4.SetBinding(Xamarin.Forms.StackLayout.OrientationProperty, "orientation");
            stackH5.SetBinding(Xamarin.Forms.StackLayout.OrientationProperty, "orientation");

            stackH1.Children.Add(cap1);
            stackH1.Children.Add(lbl1);

            stackH2.Children.Add(cap2);
            stackH2.Children.Add(lbl2);

            stackH3.Children.Add(cap3);
            stackH3.Children.Add(lbl3);

            stackH4.Children.Add(cap4);
            stackH4.Children.Add(lbl4);

            stackH5.Children.Add(cap5);
            stackH5.Children.Add(lbl5);

            // Pair 2 is added before pair 1, so the rows appear top to bottom in the order 2, 1,
            // 3, 4, 5. Reordering these Add calls changes the order on screen.
            var stackV = new Xamarin.Forms.StackLayout() { Spacing = 0 };
            stackV.Children.Add(stackH2);
            stackV.Children.Add(stackH1);
            stackV.Children.Add(stackH3);
            stackV.Children.Add(stackH4);
            stackV.Children.Add(stackH5);


            // The margin is set directly on the frame, and a locally set value takes precedence
            // over any Margin setter in the style applied on the next line.
            var frame = new Xamarin.Forms.Frame { Margin = new Thickness(1, 1, 5, 3) };
            frame.Style = (Style)Xamarin.Forms.Application.Current.Resources["CustomFrameStyle"];

            frame.Content = stackV;
            // Assigning View makes the frame the cell's visible content.
            this.View = frame;
        }

    }
}
