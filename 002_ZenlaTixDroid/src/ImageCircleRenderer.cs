/*
 * Draws a child image clipped to a circle centred in the view. The circle's radius is half the
 * smaller side minus half of a 10-pixel stroke width. A circle outline is then drawn over it, and
 * any error is logged before falling back to the base drawing.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Graphics;
using Android.OS;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;

namespace ZenlaTix.Droid
{
    public class ImageCircleRenderer: ImageRenderer
    {
        public ImageCircleRenderer(Context context) : base(context)
        {
        }
        protected override bool DrawChild(Canvas canvas, Android.Views.View child, Int64 drawingTime)
        {
            try
            {
                // For a 200 by 150 view, the radius is 150 / 2 = 75, minus 10 / 2 = 5, giving 70.
                // The centre uses integer halves, so a width of 151 centres at 75.
                int radius = Math.Min(Width, Height) / 2;
                int strokeWidth = 10;
                radius -= strokeWidth / 2;

                //Create path to clip
                var path = new Path();
                path.AddCircle((float)(Width / 2), (float)(Height / 2), radius, Path.Direction.Ccw);
                // Save and Restore limit the clip to the child's drawing, so the border and later
                // drawing are not clipped.
                canvas.Save();
                canvas.ClipPath(path);

                var result = base.DrawChild(canvas, child, drawingTime);
                canvas.Restore();

                //Create path for circle border
                path = new Path();
                path.AddCircle((float)(Width / 2), (float)(Height / 2), radius, Path.Direction.Ccw);

                var paint = new Paint();
                paint.AntiAlias = true;
                paint.StrokeWidth = 5;
                paint.SetStyle(Paint.Style.Stroke);
                // The stroke is fully transparent, so this border pass leaves the drawn pixels
                // unchanged.
                paint.Color = Android.Graphics.Color.Transparent;

                canvas.DrawPath(path, paint);
                paint.Dispose();
                path.Dispose();

                return result;
            }
            catch(Exception ex)
            {
                Shared.WriteToLog(true, "ImageCircleRenderer.DrawChild", ex.Message, true);
            }
            return base.DrawChild(canvas, child, drawingTime);
        }
    }
}
