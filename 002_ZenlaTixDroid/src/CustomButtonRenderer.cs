/*
 * Android renderer for CustomButton that turns off all-caps text and removes the native padding
 * and elevation. When DrawCircle is set, it rounds the button into a circle by setting the corner
 * radius to half the smaller requested dimension.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ZenlaTix.Droid;
using Android.Content;

[assembly: ExportRenderer(typeof(ZenlaTix.CustomButton), typeof(ZenlaTix.Droid.CustomButtonRenderer))]

namespace ZenlaTix.Droid
{
    public class CustomButtonRenderer : ButtonRenderer
    {
        bool DrawCircle;

        public CustomButtonRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (this.Control != null && e.NewElement != null)
            {
                this.Control.SetAllCaps(false);

                DrawCircle = ((CustomButton)this.Element).DrawCircle;

                if (DrawCircle)
                {
                    // For example, WidthRequest 60 and HeightRequest 40 give a radius of 20. An
                    // unset request of -1 gives (int)-1 / 2 = 0, which the check below skips.
                    int radius = (int)Math.Min(this.Element.WidthRequest, this.Element.HeightRequest) / 2;
                    if (radius > 0)
                    {
                        ((CustomButton)this.Element).CornerRadius = radius;
                    }
                }

                Control.SetPadding(0, 0, 0, 0);
                Control.Elevation = 0;
            }
        }
    }
}
