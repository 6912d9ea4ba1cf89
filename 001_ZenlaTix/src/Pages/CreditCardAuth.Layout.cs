/*
 * Builds the credit card authorization page in code: a request frame with customer reference, card
 * system, stored card and amount inputs plus a submit button bound to ProcessCommand, and a
 * response frame showing the outcome. Both frames read the page's binding context through
 * CurrentAuth paths. The request frame's visibility comes from Processed through the vtbi
 * converter, the response frame's from Processed directly. Helper methods create translated
 * captions, bound value labels and pickers, and place each in its grid cell.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class CreditCardAuth : ContentPage, ILifetimePage
    {
        private Frame headerFrame;
        private Entry CustRef;
        private BindablePicker CardSystem;
        private BindablePicker CardNum;
        private Entry Amount;
        private Button process;
        private Frame responseFrame;

        private void InitializeComponent()
        {
            var num = new NumericConverter();
            var vtbi = new ValueToBooleanConverterInverted();
            var resources = new ResourceDictionary();
            resources.Add("num", num);
            resources.Add("vtbi", vtbi);
            Resources = resources;

            Title = (string)((IMarkupExtension)new TranslateTitleExtension { Title = "sAuthorization" }).ProvideValue(null);
            SetDynamicResource(VisualElement.BackgroundColorProperty, "PageBackground");

            // Request section, shown until the authorization is processed
            var requestGrid = new Grid();
            for (int i = 0; i < 12; i++)
                requestGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < 4; i++)
                requestGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            requestGrid.Children.Add(CaptionLabel("sCustomer_colon", 0, 4));
            requestGrid.Children.Add(ValueLabel(new Binding("CurrentAuth.ShipToName"), 1, 0, 4, new Thickness(20, 0, 5, 0)));
            requestGrid.Children.Add(CaptionLabel("sSRO_colon", 2, 4));
            requestGrid.Children.Add(ValueLabel(new Binding("CurrentAuth.RefNum"), 3, 0, 4, new Thickness(20, 0, 5, 0)));
            requestGrid.Children.Add(CaptionLabel("sSSSCCICustomerReference_colon", 4, 4));

            CustRef = new Entry { Margin = new Thickness(20, 0, 5, 0) };
            CustRef.SetBinding(Entry.TextProperty, new Binding("CurrentAuth.CustRef"));
            CustRef.SetDynamicResource(VisualElement.StyleProperty, "CustomEntryStyle");
            Grid.SetRow(CustRef, 5);
            Grid.SetColumn(CustRef, 0);
            Grid.SetColumnSpan(CustRef, 4);
            requestGrid.Children.Add(CustRef);

            requestGrid.Children.Add(CaptionLabel("sCardSystem_colon", 6, 4));
            CardSystem = Picker("CardSystems", "CurrentAuth.CardSystemId", 7);
            requestGrid.Children.Add(CardSystem);

            requestGrid.Children.Add(CaptionLabel("sStoredCard_colon", 8, 2));
            CardNum = Picker("CustomerCards", "CurrentAuth.CardNum", 9);
            requestGrid.Children.Add(CardNum);

            requestGrid.Children.Add(CaptionLabel("sAmount_colon", 10, 2));
            Amount = new Entry
            {
                Keyboard = Keyboard.Numeric,
                Margin = new Thickness(20, 0, 0, 0),
                WidthRequest = 120d
            };
            Amount.SetBinding(Entry.TextProperty, new Binding("CurrentAuth.DomAmt", converter: num));
            Amount.SetDynamicResource(VisualElement.StyleProperty, "CustomEntryStyle");
            Grid.SetRow(Amount, 11);
            Grid.SetColumn(Amount, 0);
            requestGrid.Children.Add(Amount);

            requestGrid.Children.Add(ValueLabel(new Binding("CurrentAuth.CardSystemCurrCode"), 11, 1, 1, new Thickness(0, 0, 5, 0)));

            process = new Button { Text = Translate("sSubmit") };
            process.SetDynamicResource(VisualElement.StyleProperty, "ClearButtonStyle");
            process.SetBinding(Button.CommandProperty, new Binding("ProcessCommand"));
            Grid.SetRow(process, 12);
            Grid.SetColumn(process, 1);
            Grid.SetColumnSpan(process, 2);
            requestGrid.Children.Add(process);

            headerFrame = new Frame
            {
                Margin = new Thickness(5, 5, 5, 5),
                Padding = new Thickness(0, 10, 10, 10),
                Content = requestGrid
            };
            headerFrame.SetDynamicResource(VisualElement.StyleProperty, "CustomFrameStyle");
            headerFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("Processed", converter: vtbi));

            // Result section, shown once the authorization is processed
            var responseGrid = new Grid();
            for (int i = 0; i < 10; i++)
                responseGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            responseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            for (int i = 0; i < 3; i++)
                responseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            responseGrid.Children.Add(CaptionLabel("sCustomer_colon", 0, 4));
            responseGrid.Children.Add(ValueLabel(new Binding("CurrentAuth.ShipToName"), 1, 0, 4, new Thickness(20, 0, 5, 0)));
            responseGrid.Children.Add(CaptionLabel("sSRO_colon", 2, 4));
            responseGrid.Children.Add(ValueLabel(new Binding("CurrentAuth.RefNum"), 3, 0, 4, new Thickness(20, 0, 5, 0)));
            responseGrid.Children.Add(CaptionLabel("sCardSystem_colon", 4, 4));
            responseGrid.Children.Add(ValueLabel(new Binding("CurrentAuth.CardSystemId"), 5, 0, 4, new Thickness(20, 0, 5, 0)));
            responseGrid.Children.Add(CaptionLabel("sAmount_colon", 6, 4));

            var amountLabel = ValueLabel(new Binding("CurrentAuth.DomAmt", stringFormat: "{0:C}"), 7, 0, 1, new Thickness(20, 0, 0, 0));
            amountLabel.LineBreakMode = LineBreakMode.NoWrap;
            responseGrid.Children.Add(amountLabel);

            responseGrid.Children.Add(ValueLabel(new Binding("CurrentAuth.CardSystemCurrCode"), 7, 1, 1, new Thickness(0)));
            responseGrid.Children.Add(CaptionLabel("sResponse_colon", 8, 4));

            var responseLabel = ValueLabel(new Binding("CurrentAuth.Response"), 9, 0, 4, new Thickness(20, 0, 5, 0));
            responseLabel.LineBreakMode = LineBreakMode.WordWrap;
            responseGrid.Children.Add(responseLabel);

            responseFrame = new Frame
            {
                Margin = new Thickness(5, 5, 5, 5),
                Padding = new Thickness(0, 10, 10, 10),
                Content = responseGrid
            };
            responseFrame.SetDynamicResource(VisualElement.StyleProperty, "CustomFrameStyle");
            responseFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("Processed"));

            var stack = new StackLayout();
            stack.Children.Add(headerFrame);
            stack.Children.Add(responseFrame);

            Content = new ScrollView { Content = stack };
        }

        /// <summary>
        /// Runs the translate markup extension with a null service provider and casts its result,
        /// so text is fixed when the control is built.
        /// </summary>
        private static string Translate(string key)
        {
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        /// <summary>
        /// Captions always start in column 0; columnSpan sets how far across the grid they reach.
        /// </summary>
        private static CustomLabel CaptionLabel(string key, int row, int columnSpan)
        {
            var label = new CustomLabel
            {
                Text = Translate(key),
                Margin = new Thickness(12, 0, 0, 0)
            };
            label.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            Grid.SetColumnSpan(label, columnSpan);
            return label;
        }

        /// <summary>
        /// Caller picks column and margin so, for example, the currency code can sit in column 1
        /// beside the amount.
        /// </summary>
        private static CustomLabel ValueLabel(Binding binding, int row, int column, int columnSpan, Thickness margin)
        {
            var label = new CustomLabel { Margin = margin };
            label.SetBinding(Label.TextProperty, binding);
            label.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            Grid.SetColumnSpan(label, columnSpan);
            return label;
        }

        private static BindablePicker Picker(string itemsPath, string selectedPath, int row)
        {
            var picker = new BindablePicker
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(20, 0, 5, 0)
            };
            picker.SetDynamicResource(VisualElement.StyleProperty, "CustomPickerStyle");
            Grid.SetRow(picker, row);
            Grid.SetColumn(picker, 0);
            Grid.SetColumnSpan(picker, 2);
            // Both display and value columns are set to 1.
            picker.SetValue(BindablePicker.ColumnForDisplayProperty, 1);
            picker.SetValue(BindablePicker.ColumnForValueProperty, 1);
            picker.SetBinding(BindablePicker.ItemsSourceProperty, new Binding(itemsPath));
            picker.SetBinding(BindablePicker.SelectedItemProperty, new Binding(selectedPath));
            return picker;
        }
    }
}
