// Stand-in for the Xamarin.Forms Android platform. Forms.Init sets up Xamarin.Forms as Android's
// does: the platform services (main thread, timers, the Android RuntimePlatform), the screen of
// the stand-in device (a phone, 720 x 1280 pixels at density 2), the system resources, and the
// registration of the ExportRenderer, ExportEffect and Dependency attributes of the loaded
// assemblies. Renderers hold their element and native control; the platform sets an element
// on its renderer (SetElement), which runs OnElementChanged and attaches the element's effects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using AToolbar = AndroidX.AppCompat.Widget.Toolbar;
using AView = Android.Views.View;

[assembly: Xamarin.Forms.Dependency(typeof(Xamarin.Forms.Platform.Android.ResourcesProvider))]

namespace Xamarin.Forms
{
    /// <summary>
    /// Registers a renderer for the Forms type: the renderer that the platform makes for an
    /// element of that type (or a subtype without a renderer of its own).
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
            Device.Info = new Platform.Android.AndroidDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer : IRegisterable
    {
        VisualElement Element { get; }

        void SetElement(VisualElement element);
    }

    /// <summary>
    /// A renderer's native control, which takes the user's touch.
    /// </summary>
    internal interface IControlView
    {
        AView ControlView { get; }
    }

    internal static class RendererFactory
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer[]> renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer[]>();

        /// <summary>
        /// The element's renderer: the registered one, made the first time the element is shown
        /// and then kept, with the element set on it (null when no renderer is registered for its
        /// type, as for the controls that Forms' own renderers draw). The element is then on the
        /// platform. A page's renderer is laid out on the screen, and a flyout or navigation
        /// page shows its pages through theirs, the new ones as they come.
        /// </summary>
        public static IVisualElementRenderer Render(VisualElement element, Context context)
        {
            if (renderers.TryGetValue(element, out IVisualElementRenderer[] made))
                return made[0];
            IVisualElementRenderer renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context);
            renderers.Add(element, new[] { renderer });
            renderer?.SetElement(element);
            element.IsPlatformEnabled = true;
            (renderer as AView)?.Layout(0, 0, (int)Device.Info.PixelScreenSize.Width, (int)Device.Info.PixelScreenSize.Height);
            if (element is FlyoutPage flyout)
            {
                flyout.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(FlyoutPage.Detail) || e.PropertyName == nameof(FlyoutPage.Flyout))
                        Render(e.PropertyName == nameof(FlyoutPage.Detail) ? flyout.Detail : flyout.Flyout, context);
                };
                Render(flyout.Flyout, context);
                Render(flyout.Detail, context);
            }
            else if (element is NavigationPage navigation && navigation.CurrentPage != null)
                Render(navigation.CurrentPage, context);
            return renderer;
        }

        /// <summary>
        /// The renderer made for the element, if it has been shown.
        /// </summary>
        public static IVisualElementRenderer Get(VisualElement element)
        {
            return renderers.TryGetValue(element, out IVisualElementRenderer[] made) ? made[0] : null;
        }
    }

    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        global::Xamarin.Forms.Application application;
        bool started, paused;

        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        /// <summary>
        /// The activity shows the alerts, action sheets and prompts of the pages.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            TextScreen.Subscribe(this);
        }

        /// <summary>
        /// Makes the application the current one and shows its main page (and each page that
        /// later becomes the main page) through the page's renderer.
        /// </summary>
        protected void LoadApplication(global::Xamarin.Forms.Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            global::Xamarin.Forms.Application.Current = application;
            TextScreen.Context = this;
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(application.MainPage) && application.MainPage != null)
                    RendererFactory.Render(application.MainPage, this);
            };
            if (application.MainPage != null)
                RendererFactory.Render(application.MainPage, this);
        }

        /// <summary>
        /// The application starts when the activity first becomes visible.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            if (application != null && !started)
                application.SendStart();
            started = application != null;
        }

        /// <summary>
        /// After a pause the application resumes.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            if (paused)
                application?.SendResume();
            paused = false;
        }

        protected override void OnPause()
        {
            base.OnPause();
            paused = true;
            application?.SendSleep();
        }

        protected override void OnDestroy()
        {
            TextScreen.Unsubscribe(this);
            base.OnDestroy();
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return new global::Android.Graphics.Color((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G), (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
        }
    }

    public class FormsEditText : global::Android.Widget.EditText
    {
        public FormsEditText(Context context) : base(context)
        {
        }
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer, IEffectControlProvider, IControlView where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        internal virtual AView ControlView => this;

        AView IControlView.ControlView => ControlView;

        void IVisualElementRenderer.SetElement(VisualElement element)
        {
            SetElement((TElement)element);
        }

        public void SetElement(TElement element)
        {
            TElement oldElement = Element;
            if (oldElement != null)
                ((IElementController)oldElement).EffectControlProvider = null;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, element));
            if (element != null)
                ((IElementController)element).EffectControlProvider = this;
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        void IEffectControlProvider.RegisterEffect(Effect effect)
        {
            (effect as PlatformEffect)?.SetViews(this, ControlView);
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        internal override AView ControlView => Control;

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null)
                RemoveView(Control);
            Control = control;
            AddView(control);
        }
    }

    public class ViewRenderer : ViewRenderer<View, AView>
    {
        public ViewRenderer(Context context) : base(context)
        {
        }
    }

    /// <summary>
    /// The renderers of the Forms controls: each makes its native control when it first gets an
    /// element.
    /// </summary>
    public abstract class NativeControlRenderer<TView, TNativeView> : ViewRenderer<TView, TNativeView> where TView : View where TNativeView : AView
    {
        readonly Func<Context, TNativeView> create;

        protected NativeControlRenderer(Context context, Func<Context, TNativeView> create) : base(context)
        {
            this.create = create;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            if (Control == null && e.NewElement != null)
                SetNativeControl(create(Context));
            base.OnElementChanged(e);
        }
    }

    public class PickerRenderer : NativeControlRenderer<Picker, global::Android.Widget.EditText>
    {
        public PickerRenderer(Context context) : base(context, c => new global::Android.Widget.EditText(c))
        {
        }
    }

    public class DatePickerRenderer : NativeControlRenderer<DatePicker, global::Android.Widget.EditText>
    {
        public DatePickerRenderer(Context context) : base(context, c => new global::Android.Widget.EditText(c))
        {
        }
    }

    public class TimePickerRenderer : NativeControlRenderer<TimePicker, global::Android.Widget.EditText>
    {
        public TimePickerRenderer(Context context) : base(context, c => new global::Android.Widget.EditText(c))
        {
        }
    }

    public class EntryRenderer : NativeControlRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context, c => new FormsEditText(c))
        {
        }
    }

    public class EditorRenderer : NativeControlRenderer<Editor, FormsEditText>
    {
        public EditorRenderer(Context context) : base(context, c => new FormsEditText(c))
        {
        }
    }

    public class ButtonRenderer : NativeControlRenderer<Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(Context context) : base(context, c => new global::Android.Widget.Button(c))
        {
        }
    }

    public class ImageRenderer : NativeControlRenderer<Image, global::Android.Widget.ImageView>
    {
        public ImageRenderer(Context context) : base(context, c => new global::Android.Widget.ImageView(c))
        {
        }
    }

    /// <summary>
    /// An effect on an Android view: the platform gives it the element's renderer (Container)
    /// and native control (Control) before it is attached.
    /// </summary>
    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, AView>
    {
        static readonly PropertyInfo container = typeof(PlatformEffect<global::Android.Views.ViewGroup, AView>).GetProperty(nameof(Container));
        static readonly PropertyInfo control = typeof(PlatformEffect<global::Android.Views.ViewGroup, AView>).GetProperty(nameof(Control));

        internal void SetViews(global::Android.Views.ViewGroup containerView, AView controlView)
        {
            container.SetValue(this, containerView);
            control.SetValue(this, controlView);
        }
    }

    internal class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => !MainThread.IsCurrent;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => global::Android.App.Application.Instance.Resources.Configuration.UiMode.HasFlag(global::Android.Content.Res.UiMode.NightYes) ? OSAppTheme.Dark : OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action)
        {
            MainThread.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new AndroidTicker();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Android's named text sizes, in scaled pixels.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await http.GetAsync(uri, cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync(cancellationToken) : null;
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new AppStorage();
        }

        public void OpenUriAction(Uri uri)
        {
            Console.WriteLine("Open: " + uri);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => MainThread.Post(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public void QuitApplication()
        {
            Console.WriteLine("Quit: an Android app does not close itself");
        }

        /// <summary>
        /// The stand-in's screen is text: a view has no native view whose size it could take.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(Size.Zero);
        }
    }

    internal class AndroidTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer()
        {
            timer = new Timer(_ => MainThread.Post(() => SendSignals()), null, 0, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    internal class AndroidDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(720, 1280);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 2;
    }

    /// <summary>
    /// The application's files in its data folder (Environment.SpecialFolder.Personal, as on
    /// Android).
    /// </summary>
    internal class AppStorage : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), path);

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    /// <summary>
    /// The device styles (Device.Styles) in Android's text sizes.
    /// </summary>
    internal class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            foreach ((string key, double size) in new[] { (Device.Styles.TitleStyleKey, 24.0), (Device.Styles.SubtitleStyleKey, 16.0), (Device.Styles.BodyStyleKey, 14.0), (Device.Styles.CaptionStyleKey, 12.0), (Device.Styles.ListItemTextStyleKey, 16.0), (Device.Styles.ListItemDetailTextStyleKey, 14.0) })
                resources[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
            return resources;
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    /// <summary>
    /// A navigation page with its toolbar (the action bar, 56 dp high) above the page shown.
    /// A page pushed on the navigation page is shown through its renderer.
    /// </summary>
    public class NavigationPageRenderer : VisualElementRenderer<NavigationPage>
    {
        const int ActionBarHeight = 112;

        AToolbar _toolbar;

        public NavigationPageRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
            {
                ((INavigationPageController)e.OldElement).PushRequested -= OnPushRequested;
                ((INavigationPageController)e.OldElement).PopRequested -= OnPopRequested;
            }
            if (e.NewElement != null)
            {
                if (_toolbar == null)
                {
                    _toolbar = new AToolbar(Context);
                    AddView(_toolbar);
                }
                ((INavigationPageController)e.NewElement).PushRequested += OnPushRequested;
                ((INavigationPageController)e.NewElement).PopRequested += OnPopRequested;
            }
        }

        void OnPushRequested(object sender, NavigationRequestedEventArgs e)
        {
            e.Task = OnPushAsync(e.Page, e.Animated);
        }

        /// <summary>
        /// As on Android, the page popped leaves the screen (Disappearing) before the pop ends
        /// (the navigation page's Popped).
        /// </summary>
        void OnPopRequested(object sender, NavigationRequestedEventArgs e)
        {
            ((IPageController)e.Page).SendDisappearing();
            e.Task = Task.FromResult(true);
        }

        protected virtual Task<bool> OnPushAsync(Page view, bool animated)
        {
            RendererFactory.Render(view, Context);
            return Task.FromResult(true);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            _toolbar?.Layout(0, 0, r - l, ActionBarHeight);
        }
    }
}
