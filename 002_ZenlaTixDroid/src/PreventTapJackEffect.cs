/*
 * Sets FilterTouchesWhenObscured on the element's container and native control when the effect is
 * attached, so Android discards touches that arrive while another window covers the view. Either
 * view may be null and is then skipped. Errors are logged and swallowed, and detaching leaves the
 * flag set.
 */
using ZenlaTix;
using System;
using Xamarin.Forms.Platform.Android;

// Effect.Resolve("ZenlaTix.PreventTapJackEffect") names the effect by its group and name.
[assembly: Xamarin.Forms.ResolutionGroupName("ZenlaTix")]
[assembly: Xamarin.Forms.ExportEffect(typeof(ZenlaTix.Droid.PreventTapJackEffect), "PreventTapJackEffect")]

namespace ZenlaTix.Droid
{
    class PreventTapJackEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            try
            {
                if (this.Container != null)
                {
                    this.Container.FilterTouchesWhenObscured = true;
                }
                if (this.Control != null)
                {
                    this.Control.FilterTouchesWhenObscured = true;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(false, this.GetType().ToString(), ex.Message);
                return;
            }
        }

        protected override void OnDetached()
        {
        }
    }
}
