/*
 * Builds the inspections page in code. It creates a pull-to-refresh ListView bound to SROInspects,
 * with header and item templates made through loader objects. A "no data" footer label shows
 * whenever the page's binding context reports NoRecords.
 */
using System;
using Xamarin.Essentials;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderInspections : ContentPage, ILifetimePage
    {
        private ServiceOrderInspections Inspections;
        private ListView List;
        private CustomLabel ListFooter;

        public ServiceOrderInspections()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Inspections = this;
            // The item template looks the page up by this name, and FindByName throws outside a
            // name scope; x:Name in a XAML page registers it the same way.
            var nameScope = new NameScope();
            NameScope.SetNameScope(this, nameScope);
            ((INameScope)nameScope).RegisterName("Inspections", Inspections);

            Resources = new ResourceDictionary();
            Resources.Add("vtbci", new ValueToBooleanConverterInverted());
            Resources.Add("vtbc", new ValueToBooleanConverter());

            Title = (string)((IMarkupExtension)new TranslateTitleExtension { Title = "sInspections" }).ProvideValue(null);
            SetDynamicResource(BackgroundColorProperty, "PageBackground");

            var stack = new StackLayout();
            stack.SetDynamicResource(StyleProperty, "VerticalStackStyle");

            List = new ListView
            {
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                IsPullToRefreshEnabled = true,
                Margin = new Thickness(2, 0, 5, 0)
            };
            List.SetBinding(ListView.HeaderProperty, ".");
            List.Refreshing += ListRefresh;
            List.ItemSelected += ListView_OnItemSelected;
            List.SetBinding(ListView.ItemsSourceProperty, "SROInspects");

            var headerLoader = new HeaderTemplateLoader { root = this };
            var headerTemplate = new DataTemplate(headerLoader.LoadDataTemplate);
            headerLoader.parentValues = new object[] { headerTemplate, List, stack, this };
            List.HeaderTemplate = headerTemplate;

            var itemLoader = new ItemTemplateLoader { root = this };
            var itemTemplate = new DataTemplate(itemLoader.LoadDataTemplate);
            itemLoader.parentValues = new object[] { itemTemplate, List, stack, this };
            List.ItemTemplate = itemTemplate;

            ListFooter = new CustomLabel
            {
                Text = (string)((IMarkupExtension)new TranslateExtension { Text = "sNoDataAvailable" }).ProvideValue(null),
                HorizontalTextAlignment = TextAlignment.Center
            };
            ListFooter.SetDynamicResource(StyleProperty, "CustomHeaderStyle");
            ListFooter.SetBinding(IsVisibleProperty, new Binding("BindingContext.NoRecords", source: Inspections));
            List.Footer = ListFooter;

            stack.Children.Add(List);
            Content = stack;
        }

        private sealed partial class HeaderTemplateLoader
        {
            internal object[] parentValues;
            internal ServiceOrderInspections root;

            /// <summary>
            /// Each header instance is produced by the page's own LoadDataTemplate method.
            /// </summary>
            internal object LoadDataTemplate() => root.LoadDataTemplate();
        }

        private sealed partial class ItemTemplateLoader
        {
            internal object[] parentValues;
            internal ServiceOrderInspections root;
        }
    }
}
