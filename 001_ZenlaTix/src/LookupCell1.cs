/*
 * Builds a list cell that shows up to five caption and value pairs, all bound by property name to
 * whatever object the cell receives as its binding context. Each pair has a caption bound to
 * "labelN" and a value bound to "fieldN". Both labels in a pair take their visibility from the
 * caption property through ValueToBooleanConverter. The layout direction of every pair comes from
 * one shared "orientation" property. The pairs are stacked, wrapped in a styled Frame, and set as
 * the cell's View.
 */
using Xamarin.Forms;

namespace ZenlaTix
{
	public class LookupCell1 : ViewCell
	{
		/// <summary>
		/// All bindings are wired once, here. The displayed values change only through the binding
		/// context, so the context object must expose label1 to label5, field1 to field5 and
		/// orientation under exactly these names.
		/// </summary>
		public LookupCell1 ()
		{
            var MainStack = new StackLayout();
            var RowStack1 = new StackLayout();
            var RowStack2 = new StackLayout();
            var RowStack3 = new StackLayout();
            var RowStack4 = new StackLayout();
            var RowStack5 = new StackLayout();

            Label data1Caption = new Label();
            data1Caption.LineBreakMode = LineBreakMode.NoWrap;
			data1Caption.SetBinding (Label.TextProperty, "label1");
            // The caption's visibility is driven by its own text property through
            // ValueToBooleanConverter.
            data1Caption.SetBinding(Label.IsVisibleProperty, "label1", BindingMode.OneWay, new ValueToBooleanConverter());
            // The style is read from the application-wide resource dictionary, so
            // Application.Current must exist and define this key before any cell is created. A
            // missing key makes the indexer throw.
            data1Caption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            Label data1 = new Label();
            // The caption never wraps, while the value is cut with an ellipsis, so a long field
            // cannot push the row onto extra lines.
            data1.LineBreakMode = LineBreakMode.TailTruncation;
            data1.SetBinding(Label.TextProperty, "field1");
            // The value label's visibility is bound to "label1", not "field1". The value therefore
            // shows or hides together with its caption, whatever field1 holds.
            data1.SetBinding(Label.IsVisibleProperty, "label1", BindingMode.OneWay, new ValueToBooleanConverter());
            // A left margin of 12 separates the value from the caption. With horizontal
            // orientation this acts as a gap; with vertical orientation it indents the value under
            // the caption.
            data1.Margin = new Thickness(12, 0, 0, 0);
            data1.Style = (Style)Application.Current.Resources["CustomLabelStyle"];

            // With spacing at zero, the margin above is the only distance between caption and
            // value.
            RowStack1.Spacing = 0;
            RowStack1.Children.Add(data1Caption);
            RowStack1.Children.Add(data1);
            // Every row binds to the same "orientation" property, so one value on the context
            // switches all five rows at once.
            RowStack1.SetBinding(StackLayout.OrientationProperty, "orientation");

            // Rows two to five repeat row one with only the index changed, so an edit to one row's
            // setup has to be copied to the others to keep them consistent.
            Label data2Caption = new Label();
            data2Caption.LineBreakMode = LineBreakMode.NoWrap;
            data2Caption.SetBinding(Label.TextProperty, "label2");
            data2Caption.SetBinding(Label.IsVisibleProperty, "label2", BindingMode.OneWay, new ValueToBooleanConverter());
            data2Caption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            Label data2 = new Label();
            data2.LineBreakMode = LineBreakMode.TailTruncation;
            data2.SetBinding(Label.TextProperty, "field2");
            data2.SetBinding(Label.IsVisibleProperty, "label2", BindingMode.OneWay, new ValueToBooleanConverter());
            data2.Margin = new Thickness(12, 0, 0, 0);
            data2.Style = (Style)Application.Current.Resources["CustomLabelStyle"];

            RowStack2.Spacing = 0;
            RowStack2.Children.Add(data2Caption);
            RowStack2.Children.Add(data2);
            RowStack2.SetBinding(StackLayout.OrientationProperty, "orientation");

            Label data3Caption = new Label();
            data3Caption.LineBreakMode = LineBreakMode.NoWrap;
            data3Caption.SetBinding(Label.TextProperty, "label3");
            data3Caption.SetBinding(Label.IsVisibleProperty, "label3", BindingMode.OneWay, new ValueToBooleanConverter());
            data3Caption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            Label data3 = new Label();
            data3.LineBreakMode = LineBreakMode.TailTruncation;
            data3.SetBinding(Label.TextProperty, "field3");
            data3.SetBinding(Label.IsVisibleProperty, "label3", BindingMode.OneWay, new ValueToBooleanConverter());
            data3.Margin = new Thickness(12, 0, 0, 0);
            data3.Style = (Style)Application.Current.Resources["CustomLabelStyle"];

            RowStack3.Spacing = 0;
            RowStack3.Children.Add(data3Caption);
            RowStack3.Children.Add(data3);
            RowStack3.SetBinding(StackLayout.OrientationProperty, "orientation");

            Label data4Caption = new Label();
            data4Caption.LineBreakMode = LineBreakMode.NoWrap;
            data4Caption.SetBinding(Label.TextProperty, "label4");
            data4Caption.SetBinding(Label.IsVisibleProperty, "label4", BindingMode.OneWay, new ValueToBooleanConverter());
            data4Caption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            Label data4 = new Label();
            data4.LineBreakMode = LineBreakMode.TailTruncation;
            data4.SetBinding(Label.TextProperty, "field4");
            data4.SetBinding(Label.IsVisibleProperty, "label4", BindingMode.OneWay, new ValueToBooleanConverter());
            data4.Margin = new Thickness(12, 0, 0, 0);
            data4.Style = (Style)Application.Current.Resources["CustomLabelStyle"];

            RowStack4.Spacing = 0;
            RowStack4.Children.Add(data4Caption);
            RowStack4.Children.Add(data4);
            RowStack4.SetBinding(StackLayout.OrientationProperty, "orientation");

            Label data5Caption = new Label();
            data5Caption.LineBreakMode = LineBreakMode.NoWrap;
            data5Caption.SetBinding(Label.TextProperty, "label5");
            data5Caption.SetBinding(Label.IsVisibleProperty, "label5", BindingMode.OneWay, new ValueToBooleanConverter());
            data5Caption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            Label data5 = new Label();
            data5.LineBreakMode = LineBreakMode.TailTruncation;
            data5.SetBinding(Label.TextProperty, "field5");
            data5.SetBinding(Label.IsVisibleProperty, "label5", BindingMode.OneWay, new ValueToBooleanConverter());
            data5.Margin = new Thickness(12, 0, 0, 0);
            data5.Style = (Style)Application.Current.Resources["CustomLabelStyle"];

            RowStack5.Spacing = 0;
            RowStack5.Children.Add(data5Caption);
            RowStack5.Children.Add(data5);
            RowStack5.SetBinding(StackLayout.OrientationProperty, "orientation");

            // The main stack keeps its default orientation and zero spacing, placing the rows
            // directly one under another; hidden rows take no space.
            MainStack.Spacing = 0;
            MainStack.Children.Add(RowStack1);
            MainStack.Children.Add(RowStack2);
            MainStack.Children.Add(RowStack3);
            MainStack.Children.Add(RowStack4);
            MainStack.Children.Add(RowStack5);

            var BodyFrame = new Frame();
            // The right and bottom margins are larger than the left and top ones (5 and 3 against
            // 1 and 1).
            BodyFrame.Margin = new Thickness(1, 1, 5, 3);
            BodyFrame.Style = (Style)Application.Current.Resources["CustomFrameStyle"];
            BodyFrame.Content = MainStack;
            
            View = BodyFrame;
        }
    }
}
