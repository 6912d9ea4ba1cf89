/*
 * Builds the service order line page in code as a scrolling stack of styled frames: tappable
 * action icons, line header fields, unit and item details, and a custom-fields section. Controls
 * bind by property path to the page's BindingContext, which supplies their values, lists and
 * commands. Static helpers apply dynamic styles, wrap content in frames, and resolve translated
 * text and images.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;
using System.Timers;

namespace ZenlaTix.Pages
{
	public partial class ServiceOrderLine : ContentPage, ILifetimePage
	{
		private StackLayout buttons;
		private CustomButton btnUnit;
		/// <summary>
		/// Starts with only its header label, and its frame shows only while HasCustom is true.
		/// </summary>
		private StackLayout CustomStack;

		public ServiceOrderLine()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			Resources = new ResourceDictionary();
			Resources.Add("num", new NumericConverter());
			Title = TranslateTitle("sLine");
			SetDynamicResource(BackgroundColorProperty, "PageBackground");

			var pageStack = WithStyle(new StackLayout(), "VerticalStackStyle");

			// Action buttons
			buttons = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Margin = new Thickness(10, 0, 10, 0),
				Spacing = Device.RuntimePlatform == Device.Android ? 6d : 0d
			};

			var clockOnImage = CreateImageButton("ClockOnCommand");
			clockOnImage.SetBinding(Image.SourceProperty, "ClockOnImage");
			buttons.Children.Add(clockOnImage);

			var notesImage = CreateImageButton("NotesCommand");
			notesImage.SetBinding(Image.SourceProperty, "NotesImage");
			buttons.Children.Add(notesImage);

			var cameraImage = CreateImageButton("CameraCommand");
			cameraImage.Source = FileImage("camera.png");
			buttons.Children.Add(cameraImage);

			var photoImage = CreateImageButton("PhotoCommand");
			photoImage.Source = FileImage("insertimage.png");
			buttons.Children.Add(photoImage);

			var attachmentsImage = CreateImageButton("DocumentsCommand");
			attachmentsImage.SetBinding(Image.SourceProperty, "AttachmentsImage");
			buttons.Children.Add(attachmentsImage);

			var signatureImage = CreateImageButton("WorkOrderCommand");
			signatureImage.Source = FileImage("signature.png");
			buttons.Children.Add(signatureImage);

			pageStack.Children.Add(CreateFrame(buttons, new Thickness(0, 10, 10, 10)));

			// Order line header
			var lineStack = WithStyle(new StackLayout(), "VerticalStackStyle");

			var sroStack = new StackLayout { Spacing = 5, Orientation = StackOrientation.Horizontal };
			sroStack.Children.Add(WithStyle(new CustomLabel { Text = Translate("sSRO_colon"), Margin = new Thickness(2, 0, 0, 0) }, "CustomHeaderStyle"));
			var sroNumLabel = WithStyle(new CustomLabel { Margin = new Thickness(2, 0, 0, 0) }, "CustomHeaderStyle");
			sroNumLabel.SetBinding(Label.TextProperty, "CurrentLine.SroNum");
			sroStack.Children.Add(sroNumLabel);
			lineStack.Children.Add(sroStack);

			lineStack.Children.Add(CreateCaption("sLine_colon", new Thickness(12, 0, 0, 5)));
			var lineEntry = WithStyle(new CustomEntry { Keyboard = Keyboard.Numeric, Margin = new Thickness(20, 0, 0, 5), WidthRequest = 100 }, "CustomEntryStyle");
			lineEntry.SetBinding(Entry.TextProperty, "CurrentLine.SroLine");
			lineEntry.SetBinding(VisualElement.IsEnabledProperty, "IsNew");
			lineStack.Children.Add(lineEntry);

			var clockedOnCaption = CreateCaption("sClockedOn_colon", new Thickness(12, 0, 0, 0));
			clockedOnCaption.SetBinding(VisualElement.IsVisibleProperty, "CurrentLine.DerClockedOn");
			lineStack.Children.Add(clockedOnCaption);
			var clockedOnTimeLabel = WithStyle(new CustomLabel { Margin = new Thickness(20, 0, 5, 0) }, "CustomLabelStyle");
			clockedOnTimeLabel.SetBinding(Label.TextProperty, "CurrentLine.DerClockedOnTime");
			clockedOnTimeLabel.SetDynamicResource(Label.TextColorProperty, "AlertForeground");
			clockedOnTimeLabel.SetBinding(VisualElement.IsVisibleProperty, "CurrentLine.DerClockedOn");
			lineStack.Children.Add(clockedOnTimeLabel);

			lineStack.Children.Add(CreateCaption("sStatus_colon", new Thickness(12, 0, 0, 0)));
			var statusPicker = WithStyle(new BindablePicker { Margin = new Thickness(20, 0, 5, 0) }, "CustomPickerStyle");
			statusPicker.SetBinding(BindablePicker.ItemsSourceProperty, "SroLineStatListSource");
			statusPicker.SetBinding(BindablePicker.SelectedItemProperty, "CurrentLine.Stat");
			lineStack.Children.Add(statusPicker);

			lineStack.Children.Add(CreateCaption("sSSSFSLeadPartner_colon", new Thickness(12, 0, 0, 0)));
			var partnerPicker = WithStyle(new BindablePicker { Margin = new Thickness(20, 0, 5, 0) }, "CustomPickerStyle");
			partnerPicker.SetBinding(BindablePicker.ItemsSourceProperty, "PartnerListSource");
			partnerPicker.SetBinding(BindablePicker.SelectedItemProperty, "CurrentLine.PartnerId");
			partnerPicker.SetBinding(VisualElement.IsEnabledProperty, "CurrentLine.Enabled");
			lineStack.Children.Add(partnerPicker);

			pageStack.Children.Add(CreateFrame(lineStack, new Thickness(10)));

			// Unit and item details
			var detailStack = new StackLayout();

			var unitHeader = new StackLayout { Orientation = StackOrientation.Horizontal };
			unitHeader.Children.Add(WithStyle(new CustomLabel { Text = Translate("sUnit"), Margin = new Thickness(2, 5, 0, 5) }, "CustomHeaderStyle"));
			btnUnit = WithStyle(new CustomButton(), "ContextActionButtonStyle");
			btnUnit.SetBinding(Button.CommandProperty, "UnitCommand");
			unitHeader.Children.Add(btnUnit);
			detailStack.Children.Add(unitHeader);

			var unitEntry = WithStyle(new CustomEntry { Placeholder = Translate("sUnit"), Margin = new Thickness(12, 0, 5, 0) }, "CustomEntryStyle");
			unitEntry.SetBinding(CustomEntry.ItemsSourceProperty, "FilteredUnitListSource");
			unitEntry.SetBinding(CustomEntry.SearchStringProperty, "UnitSearchString");
			unitEntry.SetValue(CustomEntry.AllowAdvancedProperty, true);
			unitEntry.SetBinding(Entry.TextProperty, "CurrentLine.SerNum");
			unitEntry.SetValue(CustomEntry.ColumnForDisplayProperty, 1);
			unitEntry.SetBinding(VisualElement.IsEnabledProperty, "CurrentLine.Enabled");
			detailStack.Children.Add(unitEntry);

			var itemEntry = WithStyle(new CustomEntry { Placeholder = Translate("sItem"), Margin = new Thickness(12, 0, 5, 0) }, "CustomEntryStyle");
			itemEntry.SetValue(CustomEntry.ColumnForDisplayProperty, 1);
			itemEntry.SetValue(CustomEntry.AllowAdvancedProperty, true);
			itemEntry.SetBinding(CustomEntry.ItemsSourceProperty, "FilteredItemListSource");
			itemEntry.SetBinding(CustomEntry.SearchStringProperty, "ItemSearchString");
			itemEntry.SetBinding(Entry.TextProperty, "CurrentLine.Item");
			itemEntry.SetBinding(VisualElement.IsEnabledProperty, "CurrentLine.Enabled");
			detailStack.Children.Add(itemEntry);

			var descriptionEntry = WithStyle(new CustomEntry { Margin = new Thickness(20, 0, 5, 0) }, "CustomEntryStyle");
			descriptionEntry.SetBinding(Entry.TextProperty, "CurrentLine.Description");
			descriptionEntry.SetBinding(VisualElement.IsEnabledProperty, "CurrentLine.Enabled");
			detailStack.Children.Add(descriptionEntry);

			var quantityRow = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5 };

			var umStack = new StackLayout { Spacing = 0 };
			umStack.Children.Add(CreateCaption("sUM_colon", new Thickness(12, 0, 5, 0)));
			var umPicker = WithStyle(new BindablePicker { WidthRequest = 100, Margin = new Thickness(12, 0, 5, 0) }, "CustomPickerStyle");
			umPicker.SetBinding(BindablePicker.ItemsSourceProperty, "UMListSource");
			umPicker.SetBinding(BindablePicker.SelectedItemProperty, "CurrentLine.UM");
			umPicker.SetBinding(VisualElement.IsEnabledProperty, "CurrentLine.SerNumEnabled");
			umStack.Children.Add(umPicker);
			quantityRow.Children.Add(umStack);

			var quantityStack = new StackLayout { Spacing = 0 };
			quantityStack.Children.Add(CreateCaption("sQuantity_colon", new Thickness(12, 0, 5, 0)));
			var quantityEntry = WithStyle(new CustomEntry { Keyboard = Keyboard.Numeric, Margin = new Thickness(16, 0, 5, 0) }, "CustomEntryStyle");
			quantityEntry.SetBinding(Entry.TextProperty, "CurrentLine.QtyConv");
			quantityEntry.SetBinding(VisualElement.IsEnabledProperty, "CurrentLine.SerNumEnabled");
			quantityStack.Children.Add(quantityEntry);
			quantityRow.Children.Add(quantityStack);

			detailStack.Children.Add(quantityRow);

			detailStack.Children.Add(CreateCaption("sSSSFSInspectionType_colon", new Thickness(12, 0, 0, 0)));
			var inspectTypePicker = WithStyle(new BindablePicker { Margin = new Thickness(20, 0, 5, 0) }, "CustomPickerStyle");
			inspectTypePicker.SetBinding(BindablePicker.ItemsSourceProperty, "InspectTypeListSource");
			inspectTypePicker.SetBinding(BindablePicker.SelectedItemProperty, "CurrentLine.InspectType");
			inspectTypePicker.SetBinding(VisualElement.IsEnabledProperty, "CurrentLine.Enabled");
			detailStack.Children.Add(inspectTypePicker);

			pageStack.Children.Add(CreateFrame(detailStack, new Thickness(10)));

			// Custom fields
			CustomStack = new StackLayout();
			CustomStack.Children.Add(WithStyle(new CustomLabel { Text = Translate("sCustomFields"), Margin = new Thickness(2, 5, 0, 5) }, "CustomHeaderStyle"));
			var customFrame = CreateFrame(CustomStack, new Thickness(10));
			customFrame.SetBinding(VisualElement.IsVisibleProperty, "HasCustom");
			pageStack.Children.Add(customFrame);

			Content = new ScrollView { Content = pageStack };
		}

		/// <summary>
		/// Uses a dynamic resource, so a later change to the style resource restyles the element.
		/// </summary>
		private static T WithStyle<T>(T element, string styleKey) where T : VisualElement
		{
			element.SetDynamicResource(VisualElement.StyleProperty, styleKey);
			return element;
		}

		private static Frame CreateFrame(View content, Thickness padding)
		{
			var frame = WithStyle(new Frame { Margin = new Thickness(5), Padding = padding }, "CustomFrameStyle");
			frame.Content = content;
			return frame;
		}

		private static CustomLabel CreateCaption(string textKey, Thickness margin)
		{
			return WithStyle(new CustomLabel { Text = Translate(textKey), Margin = margin }, "CustomLabelCaptionStyle");
		}

		/// <summary>
		/// The tap recognizer's command comes from the binding context under commandPath.
		/// </summary>
		private static Image CreateImageButton(string commandPath)
		{
			var image = WithStyle(new Image(), "ImageButtonStyle");
			var tap = new TapGestureRecognizer();
			tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
			image.GestureRecognizers.Add(tap);
			return image;
		}

		/// <summary>
		/// ProvideValue is called without a service provider.
		/// </summary>
		private static string Translate(string key)
		{
			return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
		}

		private static string TranslateTitle(string key)
		{
			return (string)((IMarkupExtension)new TranslateTitleExtension { Title = key }).ProvideValue(null);
		}

		private static ImageSource FileImage(string fileName)
		{
			return ((IMarkupExtension<ImageSource>)new ImageSourceExtension { FileName = fileName }).ProvideValue(null);
		}
	}
}
