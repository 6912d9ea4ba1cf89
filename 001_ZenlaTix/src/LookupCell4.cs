/*
 * Builds a list cell that shows up to five caption-and-value pairs for one bound item. The
 * constructor creates each pair as a caption label bound to label1 through label5 and a value
 * label bound to field1 through field5, and puts the two in a small stack. Visibility, orientation
 * and styles are all driven by bindings or by the application's resource dictionary. The item's
 * properties are read by name when the cell gets its binding context, so nothing has to be called
 * after construction.
 */
using Xamarin.Forms;
using System.Runtime.CompilerServices;
using SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using ZXing.Mobile;
using ZenlaTix;



namespace ZenlaTix
{
    /// <summary>
    /// Cell template for a list whose items expose field1–field5, label1–label5 and orientation
    /// properties.
    /// </summary>
    public class LookupCell4 : ViewCell
    {
        /// <summary>
        /// Builds the whole visual tree once. Later changes to the data reach the cell only through
        /// the bindings set here.
        /// </summary>
        public LookupCell4()
        {
            // Value labels cut off long text with an ellipsis at the end, so a long value stays on
            // one line.
            Label labela = new Label { };
            labela.LineBreakMode = LineBreakMode.TailTruncation;
            labela.SetBinding(Label.TextProperty, new Binding("field1"));
            Label labelb = new Label { };
            labelb.LineBreakMode = LineBreakMode.TailTruncation;
            labelb.SetBinding(Label.TextProperty, new Binding("field2"));
            Label labelc = new Label { };
            labelc.LineBreakMode = LineBreakMode.TailTruncation;
            labelc.SetBinding(Label.TextProperty, new Binding("field3"));
            Label labeld = new Label { };
            labeld.LineBreakMode = LineBreakMode.TailTruncation;
            labeld.SetBinding(Label.TextProperty, new Binding("field4"));
            Label labele = new Label { };
            labele.LineBreakMode = LineBreakMode.TailTruncation;
            labele.SetBinding(Label.TextProperty, new Binding("field5"));

            // Caption labels use NoWrap instead, so a caption is kept whole on one line and is not
            // shortened with an ellipsis.
            Label labelacaption = new Label { };
            labelacaption.LineBreakMode = LineBreakMode.NoWrap;
            labelacaption.SetBinding(Label.TextProperty, new Binding("label1"));
            Label labelbcaption = new Label { };
            labelbcaption.LineBreakMode = LineBreakMode.NoWrap;
            labelbcaption.SetBinding(Label.TextProperty, new Binding("label2"));
            Label labelccaption = new Label { };
            labelccaption.LineBreakMode = LineBreakMode.NoWrap;
            labelccaption.SetBinding(Label.TextProperty, new Binding("label3"));
            Label labeldcaption = new Label { };
            labeldcaption.LineBreakMode = LineBreakMode.NoWrap;
            labeldcaption.SetBinding(Label.TextProperty, new Binding("label4"));
            Label labelecaption = new Label { };
            labelecaption.LineBreakMode = LineBreakMode.NoWrap;
            labelecaption.SetBinding(Label.TextProperty, new Binding("label5"));

            // One converter instance is shared by all ten visibility bindings below.
            ValueToBooleanConverter vc = new ValueToBooleanConverter();

            // The caption and its value are both hidden or shown by the caption's value, never the
            // field's. So a pair whose label property the converter maps to false is hidden even
            // when its field holds text.
            labela.SetBinding(Label.IsVisibleProperty, new Binding("label1", BindingMode.OneWay, vc));
            labelacaption.SetBinding(Label.IsVisibleProperty, new Binding("label1", BindingMode.OneWay, vc));
            labelb.SetBinding(Label.IsVisibleProperty, new Binding("label2", BindingMode.OneWay, vc));
            labelbcaption.SetBinding(Label.IsVisibleProperty, new Binding("label2", BindingMode.OneWay, vc));
            labelc.SetBinding(Label.IsVisibleProperty, new Binding("label3", BindingMode.OneWay, vc));
            labelccaption.SetBinding(Label.IsVisibleProperty, new Binding("label3", BindingMode.OneWay, vc));
            labeld.SetBinding(Label.IsVisibleProperty, new Binding("label4", BindingMode.OneWay, vc));
            labeldcaption.SetBinding(Label.IsVisibleProperty, new Binding("label4", BindingMode.OneWay, vc));
            labele.SetBinding(Label.IsVisibleProperty, new Binding("label5", BindingMode.OneWay, vc));
            labelecaption.SetBinding(Label.IsVisibleProperty, new Binding("label5", BindingMode.OneWay, vc));

            // The styles are looked up in the constructor, so these resource keys must already be
            // in Application.Current.Resources when the first cell is created.
            labelacaption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            labelbcaption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            labelccaption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            labeldcaption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            labelecaption.Style = (Style)Application.Current.Resources["CustomLabelCaptionStyle"];

            labela.Style = (Style)Application.Current.Resources["CustomLabelStyle"];
            labelb.Style = (Style)Application.Current.Resources["CustomLabelStyle"];
            labelc.Style = (Style)Application.Current.Resources["CustomLabelStyle"];
            labeld.Style = (Style)Application.Current.Resources["CustomLabelStyle"];
            labele.Style = (Style)Application.Current.Resources["CustomLabelStyle"];

            // A 12-unit left margin sets each value apart from its caption, whether the pair is
            // laid out side by side or stacked.
            labela.Margin = new Thickness(12, 0, 0, 0);
            labelb.Margin = new Thickness(12, 0, 0, 0);
            labelc.Margin = new Thickness(12, 0, 0, 0);
            labeld.Margin = new Thickness(12, 0, 0, 0);
            labele.Margin = new Thickness(12, 0, 0, 0);

            // Spacing 0 keeps caption and value tight. Binding Orientation to the item's
            // orientation property lets one item place each caption above its value and another
            // place them side by side, with the same cell.
            StackLayout stacka = new StackLayout { Spacing = 0, Children = { labelacaption, labela } };
            stacka.SetBinding(StackLayout.OrientationProperty, new Binding("orientation"));
            StackLayout stackb = new StackLayout { Spacing = 0, Children = { labelbcaption, labelb } };
            stackb.SetBinding(StackLayout.OrientationProperty, new Binding("orientation"));
            StackLayout stackc = new StackLayout { Spacing = 0, Children = { labelccaption, labelc } };
            stackc.SetBinding(StackLayout.OrientationProperty, new Binding("orientation"));
            StackLayout stackd = new StackLayout { Spacing = 0, Children = { labeldcaption, labeld } };
            stackd.SetBinding(StackLayout.OrientationProperty, new Binding("orientation"));
            StackLayout stacke = new StackLayout { Spacing = 0, Children = { labelecaption, labele } };
            stacke.SetBinding(StackLayout.OrientationProperty, new Binding("orientation"));

            // The pairs are stacked in the order d, a, b, c, e, so the pair bound to label4 and
            // field4 shows first. Reordering this Children list changes what the user sees without
            // touching any binding.
            View = new Frame
            {
                Margin = new Thickness(1, 1, 5, 3),
                Style = (Style)Application.Current.Resources["CustomFrameStyle"],

                Content = new StackLayout
                {
                    Spacing = 0,
                    Children = {
                    stackd,
                    stacka,
                    stackb,
                    stackc,
                    stacke
            }
                }
            };
        }
    }
}
