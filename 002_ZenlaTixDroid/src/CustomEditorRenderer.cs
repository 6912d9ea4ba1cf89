/*
 * Styles the native control of CustomEditor to match the app's resource set. Under the dark
 * resources it gets background and text colours that depend on state; otherwise it gets a filled
 * box with a thin outline. In both cases the hint uses AccentForeground. Colours are read from the
 * application's resource dictionary by key, so each key must exist and hold a Xamarin.Forms Color,
 * or the lookup or cast throws.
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

[assembly: ExportRenderer(typeof(ZenlaTix.CustomEditor), typeof(ZenlaTix.Droid.CustomEditorRenderer))]

namespace ZenlaTix.Droid
{
    public class CustomEditorRenderer : EditorRenderer
    {
        public CustomEditorRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            // Only the native control is checked, so styling also runs when NewElement is null.
            if (Control != null)
            {
                // Compares the exact runtime type of the resource dictionary against DarkResource.
                if (Xamarin.Forms.Application.Current.Resources.GetType() == typeof(DarkResource))
                {
                    GradientDrawable gd = new GradientDrawable();
                    // States pair with colours by index: enabled gets PrimaryBackground with
                    // PrimaryForeground text, and disabled gets SecondaryBackground with
                    // AccentForeground text.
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
                    GradientDrawable gd = new GradientDrawable();
                    // The stroke width is 1 pixel, not a density-scaled unit, so the outline stays
                    // one physical pixel wide.
                    gd.SetStroke(1, ((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["SecondaryForeground"]).ToAndroid());
                    gd.SetColor(((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["SecondaryBackground"]).ToAndroid());
                    Control.SetBackground(gd);
                }
                Control.SetHintTextColor(((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["AccentForeground"]).ToAndroid());
            }   
        }
    }
}
