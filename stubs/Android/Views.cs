// Stand-in for Android.Views and Android.Widget: views keep their state (size, colours, text
// settings, children); a popup menu is inflated from the app's menu resource and shown on the
// screen (TextScreen); hiding the keyboard prints that it is hidden.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;

namespace Android.Views
{
    public interface IMenuItem : Runtime.IJavaObject
    {
        int ItemId { get; }
    }

    public class LayoutInflater : Java.Lang.Object
    {
    }

    public class View : Java.Lang.Object
    {
        readonly IBinder windowToken = new Binder();

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public event EventHandler<LongClickEventArgs> LongClick;

        public int Width { get; private set; }

        public int Height { get; private set; }

        public float Elevation { get; set; }

        public bool FilterTouchesWhenObscured { get; set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public IBinder WindowToken => windowToken;

        internal Drawable Background { get; private set; }

        internal (int Left, int Top, int Right, int Bottom) Padding { get; private set; }

        public void SetBackground(Drawable background)
        {
            Background = background;
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            Padding = (left, top, right, bottom);
        }

        /// <summary>
        /// The stand-in's views have no click listener of their own, so a click is not handled.
        /// </summary>
        public virtual bool PerformClick()
        {
            return false;
        }

        /// <summary>
        /// A long press: the LongClick handlers run; true when there was one.
        /// </summary>
        internal bool PerformLongClick()
        {
            LongClick?.Invoke(this, new LongClickEventArgs(true));
            return LongClick != null;
        }

        /// <summary>
        /// Places the view; its size is then that of the rectangle.
        /// </summary>
        internal void Layout(int left, int top, int right, int bottom)
        {
            bool changed = Width != right - left || Height != bottom - top;
            Width = right - left;
            Height = bottom - top;
            OnLayout(changed, left, top, right, bottom);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        protected virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public interface IOnClickListener : Runtime.IJavaObject
        {
            void OnClick(View v);
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index)
        {
            return index >= 0 && index < children.Count ? children[index] : null;
        }

        public void AddView(View child)
        {
            children.Add(child);
        }

        public void RemoveView(View child)
        {
            children.Remove(child);
        }

        /// <summary>
        /// Draws a child; false, as the stand-in's children run no animation that asks to be
        /// drawn again.
        /// </summary>
        protected virtual bool DrawChild(Canvas canvas, View child, long drawingTime)
        {
            return false;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            internal int Width { get; }

            internal int Height { get; }
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags
    {
        None = 0,
    }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            Console.WriteLine("Keyboard: hidden");
            return true;
        }
    }
}

namespace Android.Widget
{
    public class TextView : Views.View
    {
        public TextView(Context context) : base(context)
        {
        }

        /// <summary>
        /// The text size in pixels; Android's default is 14 sp, 28 px on the stand-in's
        /// density-2 screen.
        /// </summary>
        public float TextSize { get; set; } = 28;

        public string Hint { get; set; }

        internal ColorStateList TextColors { get; private set; }

        internal Color HintTextColor { get; private set; }

        internal bool AllCaps { get; private set; }

        public void SetTextColor(ColorStateList colors)
        {
            TextColors = colors;
        }

        public void SetHintTextColor(Color color)
        {
            HintTextColor = color;
        }

        public void SetAllCaps(bool allCaps)
        {
            AllCaps = allCaps;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
            SetAllCaps(true);
        }
    }

    public class ImageView : Views.View
    {
        public ImageView(Context context) : base(context)
        {
        }
    }

    public class ProgressBar : Views.View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public bool Indeterminate { get; set; }

        public Drawable IndeterminateDrawable { get; } = new Drawable();
    }

    /// <summary>
    /// A menu over a view. Inflate reads the app's menu resource of that id (the items of its
    /// XML, each with its android:id and android:title); Show puts the items on the screen
    /// (TextScreen), numbered, where a tap on one closes the menu and runs MenuItemClick.
    /// </summary>
    public class PopupMenu : Java.Lang.Object
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        readonly List<MenuItem> items = new List<MenuItem>();
        Xamarin.Forms.Platform.Android.Dialog shown;

        public PopupMenu(Context context, Views.View anchor)
        {
        }

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public void Inflate(int menuRes)
        {
            string name = AppResources.Name("Menu", menuRes) ?? throw new Resources.NotFoundException($"Resource ID #0x{menuRes:x}");
            foreach (XElement item in XElement.Load(AppResources.File("menu", name)).Elements("item"))
            {
                string id = ((string)item.Attribute(android + "id") ?? "").Split('/').Last();
                items.Add(new MenuItem(AppResources.Id("Id", id), (string)item.Attribute(android + "title")));
            }
        }

        public void Show()
        {
            shown = new Xamarin.Forms.Platform.Android.Dialog("Menu", null, null, items.Select(item => (item.Title, (Action<string>)(_ => Click(item)))), () => shown = null);
            shown.Show();
        }

        public void Dismiss()
        {
            shown?.Close();
            shown = null;
        }

        void Click(MenuItem item)
        {
            shown = null;
            MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(true, item));
        }

        sealed class MenuItem : Java.Lang.Object, Views.IMenuItem
        {
            public MenuItem(int itemId, string title)
            {
                ItemId = itemId;
                Title = title;
            }

            public int ItemId { get; }

            public string Title { get; }
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(bool handled, Views.IMenuItem item)
            {
                Handled = handled;
                Item = item;
            }

            public bool Handled { get; set; }

            public Views.IMenuItem Item { get; }
        }
    }
}
