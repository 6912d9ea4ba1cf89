using System;
using ZenlaTix.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(ZenlaTix.Droid.BackgroundProcessing_Android))]

namespace ZenlaTix.Droid
{
    /// <summary>
    /// Time the app may still work. In the foreground Android sets no limit; once the activity
    /// has left the foreground, Android lets the app run on for about a minute before it may be
    /// stopped (background execution limits).
    /// </summary>
    public class BackgroundProcessing_Android : IBackgroundProcessing
    {
        const double BackgroundSeconds = 60;

        static DateTime? backgroundSince;

        /// <summary>
        /// Seconds left: unlimited (double.MaxValue) while MainActivity is current, else what is
        /// left of the minute from the first time it was seen in the background.
        /// </summary>
        public double GetBackgroundTimeRemaining()
        {
            if (MainActivity.IsCurrent)
            {
                backgroundSince = null;
                return double.MaxValue;
            }
            backgroundSince = backgroundSince ?? DateTime.UtcNow;
            return Math.Max(0, BackgroundSeconds - (DateTime.UtcNow - backgroundSince.Value).TotalSeconds);
        }
    }
}
