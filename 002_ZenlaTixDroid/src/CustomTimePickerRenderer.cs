/*
 * Customizes the native Android time picker for CustomTimePicker elements. It applies an optional
 * font size, and dark-theme colors when the app's resource set is DarkResource. It also adds a
 * long-press popup menu whose clear item calls the element's _clearEvent. OnElementChanged keeps
 * the element and native control in fields, and the long-press and menu handlers later read those
 * fields.
 */
using System;
using ZenlaTix;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics.Drawables;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Content.Res;

[assembly: ExportRenderer(typeof(ZenlaTix.CustomTimePicker), typeof(ZenlaTix.Droid.CustomTimePickerRenderer))]

namespace ZenlaTix.Droid
{
    public class CustomTimePickerRenderer : TimePickerRenderer
    {
        private CustomTimePicker picker;

        private global::Android.Views.View view;
        public CustomTimePickerRenderer(Context context) : base(context)
        {
        }
        protected override void OnElementChanged(ElementChangedEventArgs<global::Xamarin.Forms.TimePicker> e)
        {
            base.OnElementChanged(e);

            // Setup runs only when both the native control and a new element exist. A detach
            // event, where NewElement is null, configures nothing.
            if (Control != null && e.NewElement != null)
            {
                picker = (CustomTimePicker) e.NewElement;

                Control.LongClick += Picker_LongClick;
                view = Control;

                // Zero means no custom size, so the control keeps its default. A value such as 18
                // sets TextSize to 18 scaled pixels.
                if (picker.CustomFontSize != 0)
                {
                    Control.TextSize = (float)picker.CustomFontSize;
                }

                // This compares the exact runtime type, so a subclass of DarkResource does not
                // match and keeps the default background and text colors.
                if (Application.Current.Resources.GetType() == typeof(DarkResource))
                {
                    GradientDrawable gd = new GradientDrawable();
                    // ColorStateList uses the first entry that matches. An enabled control gets
                    // the first color, and the negated attribute covers the disabled state.
                    int[][] states = new int[][] {
                        new int[] { Android.Resource.Attribute.StateEnabled },  // enabled
                        new int[] {-Android.Resource.Attribute.StateEnabled},  // disabled
                    };

                    int[] colors = new int[] {
                        ((Color)Application.Current.Resources["PrimaryBackground"]).ToAndroid(),
                        ((Color)Application.Current.Resources["SecondaryBackground"]).ToAndroid(),
                    };

                    ColorStateList myList = new ColorStateList(states, colors);
                    gd.SetColor(myList);

                    Control.SetBackground(gd);


                    // Both states get PrimaryForeground, so the text color stays the same when the
                    // picker is disabled.
                    colors = new int[] {
                        ((Color)Application.Current.Resources["PrimaryForeground"]).ToAndroid(), 
                        ((Color)Application.Current.Resources["PrimaryForeground"]).ToAndroid(),
                    };
                    ColorStateList textColor = new ColorStateList(states, colors);

                    Control.SetTextColor(textColor);
                }

                // The hint color is set from AccentForeground under both themes, so every resource
                // set needs that key.
                Control.SetHintTextColor(((Color)Application.Current.Resources["AccentForeground"]).ToAndroid());
            }
        }
        /// <summary>
        /// The menu is anchored to the native control stored during OnElementChanged. AllowClear
        /// decides which menu is inflated, so the clear item shows only when clearing is allowed.
        /// </summary>
        void Picker_LongClick(object sender, global::Android.Views.View.LongClickEventArgs e)
        {
            PopupMenu menu = new PopupMenu(this.Context, view);
            if (picker.AllowClear)
            {
                menu.Inflate(Resource.Menu.TimePickerLongPressMenu);
            }
            else
            {
                menu.Inflate(Resource.Menu.TimePickerLongPressMenuNoClear);
            }
            menu.MenuItemClick += Menu_MenuItemClick;
            menu.Show();
        }
        /// <summary>
        /// The clear item passes the popup menu as sender to the element's _clearEvent. The close
        /// item just dismisses the menu, and any other id is ignored.
        /// </summary>
        void Menu_MenuItemClick(object sender, PopupMenu.MenuItemClickEventArgs e)
        {
            int id = e.Item.ItemId;
            if (id == Resource.Id.menu_time_clear)
            {
                picker._clearEvent(sender, new EventArgs());
            }
            else if (id == Resource.Id.menu_time_closemenu)
            {
                ((PopupMenu)sender).Dismiss();
            }
        }
    }
}
