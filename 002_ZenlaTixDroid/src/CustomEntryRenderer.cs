/*
 * Renders CustomEntry on Android, applying dark-theme colours or, otherwise, an accent hint
 * colour, and replacing long-press behaviour with a popup menu. The menu includes an advanced
 * lookup item when the entry allows it, and choosing the item with id itemEntryCopy hides the
 * keyboard and calls the entry's AdvancedLookup. The entry and native view are cached in fields at
 * attach time so the later handlers can use them.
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

[assembly: ExportRenderer(typeof(ZenlaTix.CustomEntry), typeof(ZenlaTix.Droid.CustomEntryRenderer))]

namespace ZenlaTix.Droid
{
    public class CustomEntryRenderer : EntryRenderer
    {
        public CustomEntryRenderer(Context context) : base(context) { }
        /// <summary>
        /// Cached in OnElementChanged; the long-press handler checks it for null before reading
        /// AllowAdvanced.
        /// </summary>
        CustomEntry entry;
        
        Android.Views.View view;

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // Only Control is checked, so entry is taken from NewElement even when that is null
            // during detach.
            if (Control != null)
            {
                entry = (CustomEntry)e.NewElement;
                this.Control.LongClick += Control_LongClick;

                view = this.Control;
                // Colour states pair by index: enabled gets PrimaryBackground with
                // PrimaryForeground text, and disabled gets SecondaryBackground with
                // AccentForeground text.
                if (Xamarin.Forms.Application.Current.Resources.GetType() == typeof(DarkResource))
                {
                    GradientDrawable gd = new GradientDrawable();
                    int[][] states = new int[][] {
                        new int[] { Android.Resource.Attribute.StateEnabled }, // enabled
                        new int[] { -Android.Resource.Attribute.StateEnabled } // disabled
                    };
                    int[] colors = new int[] {
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["PrimaryBackground"]).ToAndroid(),
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["SecondaryBackground"]).ToAndroid()
                    };
                    ColorStateList myList = new ColorStateList(states, colors);
                    gd.SetColor(myList);
                    Control.SetBackground(gd);
                    int[] colors2 = new int[] {
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["PrimaryForeground"]).ToAndroid(),
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["AccentForeground"]).ToAndroid()
                    };
                    ColorStateList myList2 = new ColorStateList(states, colors2);
                    Control.SetTextColor(myList2);
                }
                else
                {
                    // The hint colour is set only in this non-dark branch, so under dark resources
                    // the hint keeps the control's default colour.
                    Control.SetHintTextColor(((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["AccentForeground"]).ToAndroid());
                }
                
            }
        }

        private void Control_LongClick(object sender, View.LongClickEventArgs e)
        {
            // create popup menu
            var menu = new PopupMenu(this.Context, view);

            // check for advanced lookup
            if (entry != null && entry.AllowAdvanced)
            {
                // inflate advanced lookup button
                menu.Inflate(Resource.Menu.entrylook);
            }
                

            else
            {
                // inflate standard menu
                menu.Inflate(Resource.Menu.entryview);
            }

            // add event handler to menu and show menu
            menu.MenuItemClick += Menu_MenuItemClick;
            // A new menu and handler subscription are created on every long press.
            menu.Show();
        }

        /// <summary>
        /// Only the itemEntryCopy id is acted on; every other item in the inflated menu falls
        /// through with no effect.
        /// </summary>
        private void Menu_MenuItemClick(object sender, MenuItemClickEventArgs e)
        {
            // copy item selected
            if (e.Item.ItemId == Resource.Id.itemEntryCopy)
            {
                // hide keyboard
                this.Context.HideKeyboard(view);

                // get field value through event
                entry.AdvancedLookup(sender, new EventArgs());
            }
        }
    }
}
