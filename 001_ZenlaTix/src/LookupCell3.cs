/*
 * Builds a list cell that shows up to five caption/value pairs taken from the bound item's
 * label1–label5 and field1–field5 properties. Each pair is a small stack whose orientation comes
 * from the item's "orientation" property, so one item lays all its pairs out either side by side
 * or one above the other. The five stacks go into one vertical stack inside a styled frame, which
 * becomes the cell's view. Styles are read from Application.Current.Resources in the constructor,
 * so those resources must already be loaded when the first cell is created.
 */
using Xamarin.Forms;

namespace ZenlaTix
{
    public class LookupCell3 : ViewCell
    {
        /// <summary>
        /// Every binding below is resolved against the cell's BindingContext, which is the item the
        /// list assigns to this cell, so nothing here needs the data at construction time.
        /// </summary>
        public LookupCell3()
        {
            // Value labels truncate at the tail, so a long value ends in an ellipsis instead of
            // stretching the cell. The caption labels further down use NoWrap instead.
            Label lblField1 = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };

            // Binding paths are plain strings matched against the item's property names. A
            // misspelled or missing property fails silently and leaves the label empty.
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

            // Caption labels for the five pairs, bound to label1–label5 in the same way the values
            // are bound to field1–field5.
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

            // The caption and its value both take their visibility from the caption property,
            // labelN, not from fieldN. Whatever the converter returns for labelN therefore shows
            // or hides the whole pair, even when the value itself has text.
            lblField1.SetBinding(VisualElement.IsVisibleProperty, "label1", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel1.SetBinding(VisualElement.IsVisibleProperty, "label1", BindingMode.OneWay, new ValueToBooleanConverter());

            lblField2.SetBinding(VisualElement.IsVisibleProperty, "label2", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel2.SetBinding(VisualElement.IsVisibleProperty, "label2", BindingMode.OneWay, new ValueToBooleanConverter());

            lblField3.SetBinding(VisualElement.IsVisibleProperty, "label3", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel3.SetBinding(VisualElement.IsVisibleProperty, "label3", BindingMode.OneWay, new ValueToBooleanConverter());

            lblField4.SetBinding(VisualElement.IsVisibleProperty, "label4", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel4.SetBinding(VisualElement.IsVisibleProperty, "label4", BindingMode.OneWay, new ValueToBooleanConverter());

            lblField5.SetBinding(VisualElement.IsVisibleProperty, "label5", BindingMode.OneWay, new ValueToBooleanConverter());
            lblLabel5.SetBinding(VisualElement.IsVisibleProperty, "label5", BindingMode.OneWay, new ValueToBooleanConverter());


            // Captions and values get different named styles. Each lookup casts to Style, so these
            // keys must hold Style objects.
            lblLabel1.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            lblLabel2.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            lblLabel3.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            lblLabel4.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            lblLabel5.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];

            lblField1.Style = (Style)Application.Current.Resources["CustomLabelStyle"];
            lblField2.Style = (Style)Application.Current.Resources["CustomLabelStyle"];
            lblField3.Style = (Style)Application.Current.Resources["CustomLabelStyle"];
            lblField4.Style = (Style)Application.Current.Resources["CustomLabelStyle"];
            lblField5.Style = (Style)Application.Current.Resources["CustomLabelStyle"];

            // Thickness(12, 0, 0, 0) is a 12-unit left margin. In a horizontal pair it is the gap
            // after the caption; in a vertical pair it indents the value under the caption.
            lblField1.Margin = new Thickness(12, 0, 0, 0);
            lblField2.Margin = new Thickness(12, 0, 0, 0);
            lblField3.Margin = new Thickness(12, 0, 0, 0);
            lblField4.Margin = new Thickness(12,0, 0, 0);
            lblField5.Margin = new Thickness(12, 0, 0, 0);

            // Spacing 0 keeps the caption and its value tight; the value's left margin provides
            // the only separation. The caption is added first, so it always comes before the
            // value.
            StackLayout stackLabel1 = new StackLayout
            {
                Spacing = 0
            };
            stackLabel1.SetBinding(StackLayout.OrientationProperty, "orientation");
            stackLabel1.Children.Add(lblLabel1);
            stackLabel1.Children.Add(lblField1);

            StackLayout stackLabel2 = new StackLayout
            {
                Spacing = 0
            };
            stackLabel2.SetBinding(StackLayout.OrientationProperty, "orientation");
            stackLabel2.Children.Add(lblLabel2);
            stackLabel2.Children.Add(lblField2);

            StackLayout stackLabel3 = new StackLayout
            {
                Spacing = 0
            };
            stackLabel3.SetBinding(StackLayout.OrientationProperty, "orientation");
            stackLabel3.Children.Add(lblLabel3);
            stackLabel3.Children.Add(lblField3);

            StackLayout stackLabel4 = new StackLayout
            {
                Spacing = 0
            };
            stackLabel4.SetBinding(StackLayout.OrientationProperty, "orientation");
            stackLabel4.Children.Add(lblLabel4);
            stackLabel4.Children.Add(lblField4);

            StackLayout stackLabel5 = new StackLayout
            {
                Spacing = 0
            };
            stackLabel5.SetBinding(StackLayout.OrientationProperty, "orientation");
            stackLabel5.Children.Add(lblLabel5);
            stackLabel5.Children.Add(lblField5);


            StackLayout stack = new StackLayout
            {
                Spacing = 0
            };

            // The pairs are added in the order 3, 1, 2, 4, 5, so the item's third pair appears at
            // the top of the cell.
            stack.Children.Add(stackLabel3);
            stack.Children.Add(stackLabel1);
            stack.Children.Add(stackLabel2);
            stack.Children.Add(stackLabel4);
            stack.Children.Add(stackLabel5);



            // The margin is left 1, top 1, right 5, bottom 3 around the framed content. The
            // frame's remaining look comes from the CustomFrameStyle resource.
            Frame fStack = new Frame
            {
                Margin = new Thickness(1, 1, 5, 3),
                Style = (Style)Application.Current.Resources["CustomFrameStyle"],
                Content = (StackLayout)stack
            };
            // View is assigned only after the whole tree is built, so the cell is complete when
            // the list first displays it.
            View = (Frame)fStack;
        }
    }
}
