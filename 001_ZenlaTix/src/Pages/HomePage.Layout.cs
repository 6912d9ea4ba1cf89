/*
 * Builds the home page layout in code. It is a scrolling stack with a header picture, a
 * sync-status frame and three menu rows. In each row, taps on the row, image, label and count
 * button all go to the same handler.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;
using ZenlaTix.Interfaces;

namespace ZenlaTix.Pages
{
    public partial class HomePage : ContentPage, ILifetimePage
    {
        private Image picture;
        private ActivityIndicator ActInd;
        private Image infoimg;
        private CustomLabel User;
        private CustomLabel Site;
        private CustomLabel ConnectionStat;
        private CustomLabel ProgressCaption;
        private CustomLabel ConflictsExist;
        private Image Apptimg;
        private Label ApptBtn;
        private CustomButton ApptCntBtn;
        private Image Incimg;
        private Label IncBtn;
        private CustomButton IncCntBtn;
        private Image Sroimg;
        private Label SroBtn;
        private CustomButton SroCntBtn;

        /// <summary>
        /// Most styling is set through dynamic resources, so changing resource values such as
        /// PageBackground restyles the page without rebuilding this tree.
        /// </summary>
        private void InitializeComponent()
        {
            object ProvideValue(IMarkupExtension extension, BindableObject target, BindableProperty property)
            {
                var serviceProvider = new XamlServiceProvider();
                serviceProvider.Add(typeof(IProvideValueTarget), new SimpleValueTargetProvider(new object[] { target, this }, property, null));
                return extension.ProvideValue(serviceProvider);
            }

            string Translate(string key) => (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);

            picture = new Image();
            ActInd = new ActivityIndicator();
            infoimg = new Image();
            User = new CustomLabel();
            Site = new CustomLabel();
            ConnectionStat = new CustomLabel();
            ProgressCaption = new CustomLabel();
            ConflictsExist = new CustomLabel();
            Apptimg = new Image();
            ApptBtn = new Label();
            ApptCntBtn = new CustomButton();
            Incimg = new Image();
            IncBtn = new Label();
            IncCntBtn = new CustomButton();
            Sroimg = new Image();
            SroBtn = new Label();
            SroCntBtn = new CustomButton();

            this.Title = (string)ProvideValue(new TranslateTitleExtension { Title = "AppName" }, this, TitleProperty);
            this.Icon = "menu.png";

            this.SetDynamicResource(BackgroundColorProperty, "PageBackground");

            //--Stack Begins-------
            var MainContent = new StackLayout
            {
                Spacing = 8,
                Padding = new Thickness(0, 0, 0, 0)
              
            };

            picture.Aspect = Aspect.AspectFit;
            picture.HeightRequest = (double)ProvideValue(new CustomOnIdiom { Phone = "100", MiniTablet = "126", Tablet = "152" }, picture, HeightRequestProperty);
            picture.Margin = (Thickness)ProvideValue(new CustomOnIdiom { Phone = "0,40,0,20", MiniTablet = "0,52,0,30", Tablet = "0,65,0,40" }, picture, View.MarginProperty);

            MainContent.Children.Add(picture);
           
            ActInd.IsVisible = Convert.ToBoolean(new VisibilityConverter().ConvertFromInvariantString("False"));
            ActInd.IsRunning = false;
            ActInd.Margin = new Thickness(0, 0, 0, 0);

            MainContent.Children.Add(ActInd);

            //--Sync Info-------
            var SyncInfoFrame = new Frame();
            SyncInfoFrame.SetDynamicResource(StyleProperty, "CustomFrameStyle");

            var SyncInfoContent = new StackLayout
            {
                Orientation = StackOrientation.Horizontal               
            };
           
            infoimg.Source = (ImageSource)ProvideValue(new ImageSourceExtension { FileName = "info.png" }, infoimg, Image.SourceProperty);
            infoimg.SetDynamicResource(StyleProperty, "ImageButtonStyle");
            infoimg.Margin = new Thickness(1, 1, 1, 1);
            var SyncInformation = new TapGestureRecognizer() ;
            SyncInformation.Tapped += SyncInformation_Tapped;
            infoimg.GestureRecognizers.Add(SyncInformation);          
            
            SyncInfoContent.Children.Add(infoimg);

            var vsSyncinfo = new StackLayout();
            vsSyncinfo.SetDynamicResource(StyleProperty, "VerticalStackStyle");
            
            User.BackgroundColor = Color.Transparent; 
            User.SetDynamicResource(StyleProperty, "CustomHeaderStyle");
            User.Margin = new Thickness(2, 0, 0, 0);
            vsSyncinfo.Children.Add(User);

            Site.HorizontalOptions = LayoutOptions.Start;          
            Site.HeightRequest = 25;
            Site.SetDynamicResource(StyleProperty, "CustomLabelStyle");
            Site.SetDynamicResource(Label.TextColorProperty, "SecondaryForeground");
            var Site_Click = new TapGestureRecognizer();
            Site_Click.Tapped += Site_Clicked;
            Site.GestureRecognizers.Add(Site_Click);
            vsSyncinfo.Children.Add(Site);

            var SyncStatus = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                
            };

            ConnectionStat.HeightRequest = 25;
            ConnectionStat.Text = Translate("sOnLine");
            ConnectionStat.SetDynamicResource(StyleProperty, "CustomLabelStyle");
            ConnectionStat.HorizontalOptions = LayoutOptions.Start;
            var ConnectionStat_Click = new TapGestureRecognizer();
            ConnectionStat_Click.Tapped += ConnectionStat_Clicked;
            ConnectionStat.GestureRecognizers.Add(ConnectionStat_Click);

            SyncStatus.Children.Add(ConnectionStat);

            ProgressCaption.Text = Translate("sSyncInProgress");
            ProgressCaption.IsVisible = Convert.ToBoolean(new VisibilityConverter().ConvertFromInvariantString("False"));
            ProgressCaption.SetDynamicResource(Label.TextColorProperty, "SecondaryForeground");
            ProgressCaption.SetDynamicResource(StyleProperty, "CustomLabelInfoStyle");
            
            SyncStatus.Children.Add(ProgressCaption);          

            vsSyncinfo.Children.Add(SyncStatus);

            ConflictsExist.HeightRequest = 25;
            ConflictsExist.Text = Translate("sSyncConflictsExist");
            ConflictsExist.HorizontalOptions = LayoutOptions.Start;
            ConflictsExist.SetDynamicResource(Label.TextColorProperty, "AlertForeground");
            ConflictsExist.SetDynamicResource(StyleProperty, "CustomLabelStyle");
            ConflictsExist.IsVisible = Convert.ToBoolean(new VisibilityConverter().ConvertFromInvariantString("False"));
            var ConflictsExist_Click = new TapGestureRecognizer();
            ConflictsExist_Click.Tapped += ConflictsExist_Clicked;
            ConflictsExist.GestureRecognizers.Add(ConflictsExist_Click);

            vsSyncinfo.Children.Add(ConflictsExist);

            SyncInfoContent.Children.Add(vsSyncinfo);

            SyncInfoFrame.Content = SyncInfoContent;

            MainContent.Children.Add(SyncInfoFrame);

            var MenuContent = new StackLayout
            {
                Spacing = 1,
                Padding = new Thickness(0, 0, 0, 0)
            };

            //-----Appointments-----------------
            var ApptFrame = new Frame();
            ApptFrame.SetDynamicResource(StyleProperty, "CustomFrameStyle");
            ApptFrame.Margin = new Thickness(5, 0, 5, 0);
            ApptFrame.Padding = new Thickness(10, 10, 10, 10);

            var ApptContent = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
            };
            var ApptContentClick = new TapGestureRecognizer();
            ApptContentClick.Tapped += ApptBtn_Clicked;
            ApptContent.GestureRecognizers.Add(ApptContentClick);

            Apptimg.Source = (ImageSource)ProvideValue(new ImageSourceExtension { FileName = "appointment.png" }, Apptimg, Image.SourceProperty);

            Apptimg.SetDynamicResource(StyleProperty, "ImageButtonStyle");
            Apptimg.Margin = new Thickness(1, 1, 1, 1);
            var ApptClicked = new TapGestureRecognizer();
            ApptClicked.Tapped += ApptBtn_Clicked;
            Apptimg.GestureRecognizers.Add(ApptClicked);

            ApptContent.Children.Add(Apptimg);

            ApptBtn.Text = Translate("sAppointments");
            ApptBtn.BackgroundColor = Color.Transparent;
            ApptBtn.VerticalTextAlignment = TextAlignment.Center;
            ApptBtn.Margin = new Thickness(0, 0, 0, 0);
            ApptBtn.SetDynamicResource(Label.TextColorProperty, "SecondaryForeground");
            ApptBtn.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            ApptBtn.HorizontalOptions = LayoutOptions.StartAndExpand;
            var ApptBtnClick = new TapGestureRecognizer();
            ApptBtnClick.Tapped += ApptBtn_Clicked;
            ApptBtn.GestureRecognizers.Add(ApptBtnClick);

            ApptContent.Children.Add(ApptBtn);

            ApptCntBtn.DrawCircle = true;
            ApptCntBtn.SetDynamicResource(BackgroundColorProperty, "PrimaryBackground");

            ApptCntBtn.WidthRequest = 40;
            ApptCntBtn.HeightRequest = 40;
            ApptCntBtn.VerticalOptions = LayoutOptions.Center;
            ApptCntBtn.SetDynamicResource(Button.TextColorProperty, "PrimaryForeground");
            ApptCntBtn.FontAttributes = FontAttributes.Bold;           
            ApptCntBtn.Clicked += ApptBtn_Clicked;
            ApptCntBtn.HorizontalOptions = LayoutOptions.End;

            ApptContent.Children.Add(ApptCntBtn);
            CustomLabel ApointmentCnt = new CustomLabel();
            ApointmentCnt.Text = ">";
            ApointmentCnt.FontSize = 30;
            ApointmentCnt.HorizontalOptions = LayoutOptions.End;
            ApointmentCnt.VerticalOptions = LayoutOptions.Center;
            ApointmentCnt.SetDynamicResource(Label.TextColorProperty, "AccentForeground");
            ApptContent.Children.Add(ApointmentCnt);

            ApptFrame.Content = ApptContent;
            
            MenuContent.Children.Add(ApptFrame);

            var IncFrame = new Frame();
            IncFrame.SetDynamicResource(StyleProperty, "CustomFrameStyle");
            IncFrame.Margin = new Thickness(5, 0, 5, 0);
            IncFrame.Padding = new Thickness(10, 10, 10, 10);

            var IncContent = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
            };
            var IncContentClick = new TapGestureRecognizer();
            IncContentClick.Tapped += IncBtn_Clicked;
            IncContent.GestureRecognizers.Add(IncContentClick);


            Incimg.Source = (ImageSource)ProvideValue(new ImageSourceExtension { FileName = "incident.png" }, Incimg, Image.SourceProperty);

            Incimg.SetDynamicResource(StyleProperty, "ImageButtonStyle");
            Incimg.Margin = new Thickness(1, 1, 1, 1);
            var IncClicked = new TapGestureRecognizer();
            IncClicked.Tapped += IncBtn_Clicked;
            Incimg.GestureRecognizers.Add(IncClicked);

            IncContent.Children.Add(Incimg);

            IncBtn.Text = Translate("fIncidents");
            IncBtn.BackgroundColor = Color.Transparent;
            IncBtn.VerticalTextAlignment = TextAlignment.Center;
            IncBtn.SetDynamicResource(Label.TextColorProperty, "SecondaryForeground");
            IncBtn.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            IncBtn.HorizontalOptions = LayoutOptions.StartAndExpand;
            var IncBtnClick = new TapGestureRecognizer();
            IncBtnClick.Tapped += IncBtn_Clicked;
            IncBtn.GestureRecognizers.Add(IncBtnClick);
            IncContent.Children.Add(IncBtn);

            IncCntBtn.DrawCircle = true;
            IncCntBtn.SetDynamicResource(BackgroundColorProperty, "PrimaryBackground");

            IncCntBtn.WidthRequest = 40;
            IncCntBtn.HeightRequest = 40;
            IncCntBtn.VerticalOptions = LayoutOptions.Center;
            IncCntBtn.SetDynamicResource(Button.TextColorProperty, "PrimaryForeground");
            IncCntBtn.FontAttributes = FontAttributes.Bold;
            IncCntBtn.Clicked += IncBtn_Clicked;
            IncCntBtn.HorizontalOptions = LayoutOptions.End;

            IncContent.Children.Add(IncCntBtn);
            CustomLabel IncidentCnt = new CustomLabel();
            IncidentCnt.Text = ">";
            IncidentCnt.FontSize = 30;
            IncidentCnt.HorizontalOptions = LayoutOptions.End;
            IncidentCnt.VerticalOptions = LayoutOptions.Center;
            IncidentCnt.SetDynamicResource(Label.TextColorProperty, "AccentForeground");
            IncContent.Children.Add(IncidentCnt);

            IncFrame.Content = IncContent;

            MenuContent.Children.Add(IncFrame);

            //----Service Order-------
            var SroFrame = new Frame();
            SroFrame.SetDynamicResource(StyleProperty, "CustomFrameStyle");
            SroFrame.Margin = new Thickness(5, 0, 5, 0);
            SroFrame.Padding = new Thickness(10, 10, 10, 10);

            var SroContent = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
            };
            var SroContentClick = new TapGestureRecognizer();
            SroContentClick.Tapped += SroBtn_Clicked;
            SroContent.GestureRecognizers.Add(SroContentClick);


            Sroimg.Source = (ImageSource)ProvideValue(new ImageSourceExtension { FileName = "sro.png" }, Sroimg, Image.SourceProperty);

            Sroimg.SetDynamicResource(StyleProperty, "ImageButtonStyle");
            Sroimg.Margin = new Thickness(1, 1, 1, 1);
            var SROClicked = new TapGestureRecognizer();
            SROClicked.Tapped += SroBtn_Clicked;
            Sroimg.GestureRecognizers.Add(SROClicked);

            SroContent.Children.Add(Sroimg);

            SroBtn.Text = Translate("fServiceOrders");
            SroBtn.BackgroundColor = Color.Transparent;
            SroBtn.VerticalTextAlignment = TextAlignment.Center;
            SroBtn.SetDynamicResource(Label.TextColorProperty, "SecondaryForeground");
            SroBtn.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            SroBtn.HorizontalOptions = LayoutOptions.StartAndExpand;            
            var SroBtnClick = new TapGestureRecognizer();
            SroBtnClick.Tapped += SroBtn_Clicked;
            SroBtn.GestureRecognizers.Add(SroBtnClick);
            SroContent.Children.Add(SroBtn);

            SroCntBtn.DrawCircle = true;
            SroCntBtn.SetDynamicResource(BackgroundColorProperty, "PrimaryBackground");

            SroCntBtn.WidthRequest = 40;
            SroCntBtn.HeightRequest = 40;
            SroCntBtn.VerticalOptions = LayoutOptions.Center;
            SroCntBtn.SetDynamicResource(Button.TextColorProperty, "PrimaryForeground");
            SroCntBtn.FontAttributes = FontAttributes.Bold;
            SroCntBtn.Clicked += SroBtn_Clicked;
            SroContent.Children.Add(SroCntBtn);           

            CustomLabel SROCount = new CustomLabel();
            SROCount.Text = ">";
            SROCount.FontSize = 30;
            SROCount.HorizontalOptions = LayoutOptions.End;
            SROCount.VerticalOptions = LayoutOptions.Center;
            SROCount.SetDynamicResource(Label.TextColorProperty, "AccentForeground");
            SroContent.Children.Add(SROCount);

            SroFrame.Content = SroContent;

            MenuContent.Children.Add(SroFrame);

            MainContent.Children.Add(MenuContent);

            var SVMainContent = new ScrollView
            {
                Content = MainContent
            };           

            Content = SVMainContent;
        }
    }
}
