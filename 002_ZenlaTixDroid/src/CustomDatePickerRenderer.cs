/*
 * Renders CustomDatePicker on Android. On attach it stores the picker, hooks a long-press handler,
 * applies a non-zero font size and, under the dark resource set, applies background and text
 * colours that depend on state. A long press shows a popup menu that includes a clear item only
 * when AllowClear is set, and the chosen item raises the picker's clear or today event.
 */
using System;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using ZenlaTix.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Widget.PopupMenu;
using View = Android.Views.View;
using PopupMenu = Android.Widget.PopupMenu;

[assembly: ExportRenderer(typeof(ZenlaTix.CustomDatePicker), typeof(ZenlaTix.Droid.CustomDatePickerRenderer))]

namespace ZenlaTix.Droid
{
    public class CustomDatePickerRenderer : DatePickerRenderer
    {
        public CustomDatePickerRenderer(Context context) : base(context) { }
        CustomDatePicker picker;
        Android.Views.View view;

        protected override void OnElementChanged(ElementChangedEventArgs<DatePicker> e)
        {
            base.OnElementChanged(e);

            // Control may not exist yet, and NewElement is null on detach, so nothing is
            // configured in either case.
            if (Control != null && e.NewElement != null)
            {
                this.picker = (CustomDatePicker)e.NewElement;
                this.Control.LongClick += Picker_LongClick;

                view = this.Control;

                // set font size
                if (this.picker.CustomFontSize != 0)
                {
                    // A CustomFontSize of 0 means no custom size and leaves the default text size.
                    Control.TextSize = (float)this.picker.CustomFontSize;
                }

                // Matches only the exact DarkResource type, not a subclass.
                if (Xamarin.Forms.Application.Current.Resources.GetType() == typeof(DarkResource))
                {
                    GradientDrawable gd = new GradientDrawable();
                    // Here the disabled state is listed first. Colours pair by index, so disabled
                    // gets SecondaryBackground and enabled gets PrimaryBackground.
                    int[][] states = new int[][] {
                        new int[] { -Android.Resource.Attribute.StateEnabled }, // disabled
                        new int[] { Android.Resource.Attribute.StateEnabled }, // enabled
                    };
                    int[] colors = new int[] {
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["SecondaryBackground"]).ToAndroid(),
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["PrimaryBackground"]).ToAndroid()
                    };
                    ColorStateList myList = new ColorStateList(states, colors);
                    gd.SetColor(myList);
                    Control.SetBackground(gd);
                    // Disabled text uses PrimaryForeground and enabled text uses AccentForeground.
                    int[] colors2 = new int[] {
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["PrimaryForeground"]).ToAndroid(),
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["AccentForeground"]).ToAndroid()
                    };
                    ColorStateList myList2 = new ColorStateList(states, colors2);
                    Control.SetTextColor(myList2);
                }
            }
        }

        private void Picker_LongClick(object sender, View.LongClickEventArgs e)
        {
            // create popup menu
            var menu = new PopupMenu(this.Context, view);

            // check for clear option
            if (this.picker.AllowClear)
            {
                // inflate clear button
                menu.Inflate(Resource.Menu.datepicking);
            }
            else
            {
                // inflate standard menu
                menu.Inflate(Resource.Menu.datepickview);
            }

            // add event handler to menu and show menu
            menu.MenuItemClick += Menu_MenuItemClick;
            // Each long press builds a new menu anchored to the stored native view.
            menu.Show();
        }

        /// <summary>
        /// The clear and today items invoke the picker's _clearEvent and _todayEvent delegates
        /// directly, with the menu as sender, so each delegate needs a handler attached before its
        /// item is chosen.
        /// </summary>
        private void Menu_MenuItemClick(object sender, MenuItemClickEventArgs e)
        {
            // clear item selected
            if (e.Item.ItemId == Resource.Id.itemPickerClear)
            {
                this.picker._clearEvent.Invoke(sender, new EventArgs());
            }
            // today item selected
            else if (e.Item.ItemId == Resource.Id.itemDatePickToday)
            {
                this.picker._todayEvent.Invoke(sender, new EventArgs());
            }
            // cancel item selected
            else if (e.Item.ItemId == Resource.Id.itemPickerCancel)
            {
                ((PopupMenu)sender).Dismiss();
            }
        }
    }
}
