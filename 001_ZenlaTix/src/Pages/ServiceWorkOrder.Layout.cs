/*
 * Builds the work order page's view tree in code: a header frame of reference fields, a totals
 * frame shown by ShowTotals, a grouped transaction list and a signature frame. All content binds
 * to paths on the binding context. ShowDetail shows the list and the category total rows while
 * hiding the signature frame, so only the grand total stays visible when it is false.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceWorkOrder : ContentPage, ILifetimePage
    {
        private Frame HeaderFrame;
        private CustomLabel DescriptionEdit;
        private CustomButton TotalDetailBtn;
        private CustomLabel MatlTotal;
        private CustomLabel LaborTotal;
        private CustomLabel MiscTotal;
        private CustomLabel ProjTotal;
        private CustomLabel GrandTotal;
        private ListView TransList;
        private StackLayout sigStack;

        /// <summary>
        /// Registers the converters as resources and also passes the same instances straight into
        /// bindings below.
        /// </summary>
        private void InitializeComponent()
        {
            var valueToBoolean = new ValueToBooleanConverter();
            var valueToBooleanInverted = new ValueToBooleanConverterInverted();
            Resources = new ResourceDictionary();
            Resources.Add("vtbc", valueToBoolean);
            Resources.Add("vtbci", valueToBooleanInverted);

            Title = (string)((IMarkupExtension)new TranslateTitleExtension { Title = "sWorkOrder" }).ProvideValue(null);
            SetDynamicResource(BackgroundColorProperty, "PageBackground");

            var mainStack = new StackLayout();
            mainStack.SetDynamicResource(StyleProperty, "VerticalStackStyle");

            // Header
            var headerStack = new StackLayout();

            var refNumLabel = CreateLabel("CustomHeaderStyle");
            refNumLabel.SetBinding(Label.TextProperty, "RefNum");
            refNumLabel.Margin = new Thickness(2, 0, 5, 0);
            headerStack.Children.Add(refNumLabel);

            DescriptionEdit = CreateLabel("CustomHeaderStyle");
            DescriptionEdit.SetBinding(Label.TextProperty, "Description");
            DescriptionEdit.Margin = new Thickness(2, 0, 5, 0);
            headerStack.Children.Add(DescriptionEdit);

            var lineStack = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(2, 0, 5, 0) };
            var lineCaption = CreateLabel("CustomHeaderStyle");
            lineCaption.Text = Translate("sLine_colon");
            lineCaption.SetBinding(IsVisibleProperty, new Binding("RefLine", converter: valueToBoolean));
            lineStack.Children.Add(lineCaption);
            var lineLabel = CreateLabel("CustomHeaderStyle");
            lineLabel.SetBinding(Label.TextProperty, "RefLine");
            lineLabel.SetBinding(IsVisibleProperty, new Binding("RefLine", converter: valueToBoolean));
            lineStack.Children.Add(lineLabel);
            headerStack.Children.Add(lineStack);

            var lineDescription = CreateLabel("CustomHeaderStyle");
            lineDescription.SetBinding(Label.TextProperty, "RefLineDescription");
            lineDescription.SetBinding(IsVisibleProperty, new Binding("RefLineDescription", converter: valueToBoolean));
            lineDescription.Margin = new Thickness(2, 0, 5, 0);
            headerStack.Children.Add(lineDescription);

            var operationStack = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(2, 0, 5, 0) };
            var operationCaption = CreateLabel("CustomHeaderStyle");
            operationCaption.Text = Translate("sOperation_colon");
            operationCaption.SetBinding(IsVisibleProperty, new Binding("RefRelease", converter: valueToBoolean));
            operationStack.Children.Add(operationCaption);
            var operationLabel = CreateLabel("CustomHeaderStyle");
            operationLabel.SetBinding(Label.TextProperty, "RefRelease");
            operationLabel.SetBinding(IsVisibleProperty, new Binding("RefRelease", converter: valueToBoolean));
            operationStack.Children.Add(operationLabel);
            headerStack.Children.Add(operationStack);

            var operationDescription = CreateLabel("CustomHeaderStyle");
            operationDescription.SetBinding(Label.TextProperty, "RefReleaseDescription");
            operationDescription.SetBinding(IsVisibleProperty, new Binding("RefReleaseDescription", converter: valueToBoolean));
            operationDescription.Margin = new Thickness(2, 0, 5, 0);
            headerStack.Children.Add(operationDescription);

            HeaderFrame = new Frame { Margin = new Thickness(5), Padding = new Thickness(10), Content = headerStack };
            HeaderFrame.SetDynamicResource(StyleProperty, "CustomFrameStyle");
            mainStack.Children.Add(HeaderFrame);

            // Totals
            var totalsStack = new StackLayout { Spacing = 0 };

            var detailStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            var detailCaption = CreateLabel("CustomHeaderStyle");
            detailCaption.SetBinding(Label.TextProperty, "DetailCaption");
            detailCaption.Margin = new Thickness(2, 0, 5, 0);
            detailStack.Children.Add(detailCaption);
            TotalDetailBtn = new CustomButton { HorizontalOptions = LayoutOptions.Start, HeightRequest = 25 };
            TotalDetailBtn.SetBinding(Button.CommandProperty, "ShowDetailCommand");
            TotalDetailBtn.SetDynamicResource(StyleProperty, "ContextActionButtonStyle");
            detailStack.Children.Add(TotalDetailBtn);
            totalsStack.Children.Add(detailStack);

            MatlTotal = CreateLabel("CustomLabelStyle");
            totalsStack.Children.Add(CreateTotalRow("sMaterial_colon", MatlTotal, "MatlTotalFmt", true));
            LaborTotal = CreateLabel("CustomLabelStyle");
            totalsStack.Children.Add(CreateTotalRow("sLabor_colon", LaborTotal, "LaborTotalFmt", true));
            MiscTotal = CreateLabel("CustomLabelStyle");
            totalsStack.Children.Add(CreateTotalRow("sMiscellaneous_colon", MiscTotal, "MiscTotalFmt", true));
            ProjTotal = CreateLabel("CustomLabelStyle");
            totalsStack.Children.Add(CreateTotalRow("sSSSFSBillTypeP_colon", ProjTotal, "ProjTotalFmt", true));
            GrandTotal = CreateLabel("CustomLabelStyle");
            totalsStack.Children.Add(CreateTotalRow("sGrandTotal_colon", GrandTotal, "GrandTotalFmt", false));

            var totalsFrame = new Frame { Margin = new Thickness(5), Padding = new Thickness(10), Content = totalsStack };
            totalsFrame.SetDynamicResource(StyleProperty, "CustomFrameStyle");
            totalsFrame.SetBinding(IsVisibleProperty, "ShowTotals");
            mainStack.Children.Add(totalsFrame);

            // Transactions
            TransList = new ListView
            {
                Margin = new Thickness(5),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                IsGroupingEnabled = true,
                GroupDisplayBinding = new Binding("Key"),
                GroupHeaderTemplate = CreateGroupHeaderTemplate(),
                ItemTemplate = CreateWorkOrderTemplate(),
                Footer = new Label()
            };
            TransList.SetBinding(ListView.ItemsSourceProperty, "GroupedTransactions");
            TransList.ItemSelected += TransList_ItemSelected;
            TransList.SetBinding(IsVisibleProperty, "ShowDetail");
            mainStack.Children.Add(TransList);

            // Signature
            sigStack = new StackLayout();
            var signatureFrame = new Frame { Margin = new Thickness(5), Padding = new Thickness(10), Content = sigStack };
            signatureFrame.SetDynamicResource(StyleProperty, "CustomFrameStyle");
            signatureFrame.SetBinding(IsVisibleProperty, new Binding("ShowDetail", converter: valueToBooleanInverted));
            mainStack.Children.Add(signatureFrame);

            Content = mainStack;
        }

        private static string Translate(string key)
        {
            // Calls the translation markup extension directly with a null service provider.
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        private static CustomLabel CreateLabel(string style)
        {
            var label = new CustomLabel();
            label.SetDynamicResource(StyleProperty, style);
            return label;
        }

        private static StackLayout CreateTotalRow(string captionKey, CustomLabel totalLabel, string totalPath, bool bindToDetail)
        {
            var row = new StackLayout { Spacing = 4, Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End };

            var caption = CreateLabel("CustomLabelStyle");
            caption.Text = Translate(captionKey);
            caption.HorizontalOptions = LayoutOptions.End;
            if (bindToDetail)
                caption.SetBinding(IsVisibleProperty, "ShowDetail");
            row.Children.Add(caption);

            totalLabel.SetBinding(Label.TextProperty, totalPath);
            totalLabel.WidthRequest = 150;
            totalLabel.HorizontalTextAlignment = TextAlignment.End;
            totalLabel.Margin = new Thickness(0, 0, 12, 0);
            // With bindToDetail false, as for the grand total, the row stays visible regardless of
            // ShowDetail.
            if (bindToDetail)
                totalLabel.SetBinding(IsVisibleProperty, "ShowDetail");
            row.Children.Add(totalLabel);

            return row;
        }
    }
}
