/*
 * Renders BindablePicker on Android. When the native control is created, the renderer applies the
 * picker's font size and placeholder hint, and under the dark resource set it also applies
 * background and text colours that depend on state. A long press then opens a popup menu whose
 * items depend on the picker's AllowAdvanced and AllowClear flags, and the chosen item is passed
 * back to the picker through AdvancedLookup or ClearEntry. The picker and native view are kept in
 * fields so the menu handlers, which run later, can reach them.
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

[assembly: ExportRenderer(typeof(ZenlaTix.BindablePicker), typeof(ZenlaTix.Droid.BindablePickerRenderer))]

namespace ZenlaTix.Droid
{
    public class BindablePickerRenderer : PickerRenderer
    {
        public BindablePickerRenderer(Context context) : base(context) { }
        /// <summary>
        /// Set in OnElementChanged and read by the long-click and menu handlers, so they only hold
        /// values after an element has been attached.
        /// </summary>
        BindablePicker picker;
        Android.Views.View view;

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);

            // Both checks are needed: the native Control may not exist yet, and NewElement is null
            // when the element is being detached.
            if (Control != null && e.NewElement != null)
            {
                this.picker = (BindablePicker)e.NewElement;

                // set font size
                if (this.picker.CustomFontSize != 0)
                {
                    // A CustomFontSize of 0 means no custom size, so the control keeps its default
                    // text size.
                    Control.TextSize = (float)this.picker.CustomFontSize;
                }

                this.Control.LongClick += Picker_LongClick;
                this.Control.Hint = this.picker.Placeholder;

                view = this.Control;

                // The theme is chosen by the exact runtime type of the application's resource
                // dictionary, so a subclass of DarkResource would not match.
                if (Xamarin.Forms.Application.Current.Resources.GetType() == typeof(DarkResource))
                {
                    GradientDrawable gd = new GradientDrawable();
                    // States and colours pair by index and the first matching state wins: enabled
                    // gets PrimaryBackground, and disabled (the negated attribute) gets
                    // SecondaryBackground.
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
                    // Both states use PrimaryForeground, so the text colour does not change when
                    // the control is disabled.
                    int[] colors2 = new int[] {
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["PrimaryForeground"]).ToAndroid(),
                        ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["PrimaryForeground"]).ToAndroid()
                    };
                    ColorStateList myList2 = new ColorStateList(states, colors2);
                    Control.SetTextColor(myList2);
                }
                // Applied under every theme, because it sits outside the dark-only block.
                Control.SetHintTextColor(((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["AccentForeground"]).ToAndroid());
            }
        }

        public override bool PerformClick()
        {
            return base.PerformClick();
        }

        private void Picker_LongClick(object sender, View.LongClickEventArgs e)
        {
            // create popup menu
            var menu = new PopupMenu(this.Context, view);

             // check for advanced lookup
            if (this.picker.AllowAdvanced && this.picker.AllowClear)
            {
                // inflate advanced lookup button plus cleae
                menu.Inflate(Resource.Menu.pickerlook);
            }
            else if (this.picker.AllowAdvanced)
            {
                // inflate advanced lookup button
                menu.Inflate(Resource.Menu.entrylook);
            }
            else if (this.picker.AllowClear)
            {
                // inflate clear button
                menu.Inflate(Resource.Menu.pickerclear);
            }
            else
            {
                // inflate standard menu
                menu.Inflate(Resource.Menu.entryview);
            }

            // add event handler to menu and show menu
            menu.MenuItemClick += Menu_MenuItemClick;
            // Each long press builds a new PopupMenu anchored to the stored native view and
            // subscribes the handler to that menu.
            menu.Show();
        }

        /// <summary>
        /// Dispatches on the chosen item's id. itemEntryCopy hides the keyboard and raises the
        /// picker's advanced lookup, itemPickerClear asks the picker to clear its value, and
        /// itemPickerCancel only dismisses the menu. Any other id does nothing.
        /// </summary>
        private void Menu_MenuItemClick(object sender, MenuItemClickEventArgs e)
        {
            // copy item selected
            if (e.Item.ItemId == Resource.Id.itemEntryCopy)
            {
                // hide keyboard
                Context.HideKeyboard(view);

                // get field value through event
                picker.AdvancedLookup(sender, new EventArgs());
            }
            // clear item selected
            else if (e.Item.ItemId == Resource.Id.itemPickerClear)
            {
                picker.ClearEntry(sender, new EventArgs());
            }
            // cancel item selected
            else if (e.Item.ItemId == Resource.Id.itemPickerCancel)
            {
                ((PopupMenu)sender).Dismiss();
            }
        }
    }
}
