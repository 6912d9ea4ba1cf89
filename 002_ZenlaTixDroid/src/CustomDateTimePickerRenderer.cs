/*
 * Renderer for the composite CustomDateTimePicker that creates no native control of its own.
 * Whenever the element changes, it copies the parent's CustomFontSize and AllowClear down to the
 * inner date and time pickers, so the renderers of those child pickers see the same settings.
 */
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using ZenlaTix.Droid;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Xaml;
using static Android.Widget.PopupMenu;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(ZenlaTix.CustomDateTimePicker), typeof(ZenlaTix.Droid.CustomDateTimePickerRenderer))]

namespace ZenlaTix.Droid
{
    public class CustomDateTimePickerRenderer : ViewRenderer
    {
        public CustomDateTimePickerRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.View> e)
        {
            base.OnElementChanged(e);

            // The outgoing element is synced the same way as the incoming one, pushing its current
            // values to its children as it is detached.
            if (e.OldElement != null)
            {
                var element = (CustomDateTimePicker)e.OldElement;
                element.date.CustomFontSize = element.CustomFontSize;
                element.time.CustomFontSize = element.CustomFontSize;
                element.date.AllowClear = element.AllowClear;
                element.time.AllowClear = element.AllowClear;
            }

            if (e.NewElement != null)
            {
                var element = (CustomDateTimePicker)e.NewElement;
                element.date.CustomFontSize = element.CustomFontSize;
                element.time.CustomFontSize = element.CustomFontSize;
                element.date.AllowClear = element.AllowClear;
                element.time.AllowClear = element.AllowClear;
            }
        }
    }
}
