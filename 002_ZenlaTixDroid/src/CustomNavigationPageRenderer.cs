using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android.AppCompat;
using AndroidX.AppCompat.Widget;
using Android.Content;
using ZenlaTix.Droid;
using Android.Views;
using Xamarin.Forms.Platform.Android;
using System.Reflection;
using static System.Net.Mime.MediaTypeNames;
using Android.Graphics;
using AndroidX.Core.Content;
using Android.OS;

[assembly: ExportRenderer(typeof(ZenlaTix.CustomNavigationPage), typeof(ZenlaTix.Droid.CustomNavigationPageRenderer))]

namespace ZenlaTix.Droid
{
    /// <summary>
    /// Navigation renderer that adds a busy spinner to the toolbar, routes the back arrow through
    /// Forms, and adds a tap-jacking effect to pushed pages.
    /// </summary>
    public class CustomNavigationPageRenderer : NavigationPageRenderer, Android.Views.View.IOnClickListener
    {
        /// <summary>
        /// The toolbar field info.
        /// </summary>
        private static readonly FieldInfo ToolbarFieldInfo = typeof(NavigationPageRenderer).GetField("_toolbar", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Disposed flatg.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The toolbar.
        /// </summary>
        private Toolbar _toolbar;


        /// <summary>
        /// Initializes a new instance of the CustomNavigationPageRenderer class.
        /// </summary>
        /// <param name="context">Context.</param>
        public CustomNavigationPageRenderer(Context context) : base(context) 
        {
            // disable Android tap jacking since invisible xamarin form custom entry is causing problems
            this.FilterTouchesWhenObscured = true;
        }

        // variables
        CustomNavigationPage page;
        /// <summary>
        /// This is the toolbar found among the child views. It is separate from _toolbar, which is
        /// read by reflection.
        /// </summary>
        Toolbar progressToolbar;
        Android.Widget.ProgressBar progressBar;
        /// <summary>
        /// Tracks whether the spinner is attached so it is never added or removed twice.
        /// </summary>
        bool isProgressBarCurrentlyOnToolBar;

        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
            base.OnElementChanged(e);

            // Handlers are attached to the new page but never detached from an old one.
            if (e.NewElement != null)
            {
                // declare element variables
                page = (CustomNavigationPage)e.NewElement;

                // attach activty indicator eventhandlers
                page.OnShowActivityIndicator += HandleShowActivityIndicator;
                page.OnHideActivityIndicator += HandleHideActivityIndicator;
            }
        }

        /// <summary>
        /// Handles the show activity indicator event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void HandleShowActivityIndicator(object sender, EventArgs e)
        {
            // The event may fire off the UI thread, so view changes are posted to the main thread.
            Device.BeginInvokeOnMainThread(
                () =>
                {
                    try
                    {
                        // gets the toolbar
                        var toolbar = this.GetToolbar();
                        if (toolbar == null)
                        {
                            // Returns quietly if no Toolbar child exists yet, for example before
                            // the first layout.
                            return;
                        }

                        // gets the progress bar
                        Android.Widget.ProgressBar progressBar = this.GetProgressBar();
                        if (progressBar == null)
                        {
                            return;
                        }

                        // add progress bar to tool bar if not on toolbar yet
                        if (!this.isProgressBarCurrentlyOnToolBar)
                        {
                            // AddView throws if the view already has a parent; the flag guards
                            // against that.
                            toolbar.AddView(progressBar);
                            this.isProgressBarCurrentlyOnToolBar = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "ShowActivityIndicator", ex.Message);
                    }
                }
            );
        }

        /// <summary>
        /// Handles the hide activity indicator event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void HandleHideActivityIndicator(object sender, EventArgs e)
        {
            // Hiding is also posted to the main thread, so a show and then a hide run in order.
            Device.BeginInvokeOnMainThread(
                () =>
                {
                    try
                    {
                        // gets the progress bar
                        Android.Widget.ProgressBar progressBar = this.GetProgressBar();
                        if (progressBar == null)
                        {
                            return;
                        }

                        // gets the toolbar
                        Toolbar toolbar = this.GetToolbar();
                        if (toolbar == null)
                        {
                            return;
                        }

                        // remove progress bar from toolbar if on toolbar
                        if (this.isProgressBarCurrentlyOnToolBar)
                        {
                            // The spinner is detached but kept, so it can be shown again later.
                            toolbar.RemoveView(progressBar);
                            this.isProgressBarCurrentlyOnToolBar = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "HideActivityIndicator", ex.Message);
                    }
                }
            );
        }

        /// <summary>
        /// Gets the toolbar and initializes the progress tool bar if not done yet.
        /// </summary>
        /// <returns>The toolbar.</returns>
        private Toolbar GetToolbar()
        {
            // The result is cached once found; the loop keeps the last exact Toolbar child.
            if (this.progressToolbar == null)
            {
                for (var childIndex = 0; childIndex < this.ChildCount; childIndex++)
                {
                    var childView = this.GetChildAt(childIndex);
                    // An exact type match is used, so subclasses of Toolbar are skipped.
                    if (childView.GetType() == typeof(Toolbar))
                    {
                        this.progressToolbar = (Toolbar)childView;
                    }
                }
            }

            return this.progressToolbar;
        }

        /// <summary>
        /// Gets the progress bar and initializes if not done yet.
        /// </summary>
        /// <returns>The progress bar.</returns>
        private Android.Widget.ProgressBar GetProgressBar()
        {
            // Created on first use and then reused. It is sized from _toolbar, so that field must
            // already be set by OnLayout; otherwise this throws and the caller logs it.
            if (this.progressBar == null)
            {
                // get you progress bar instance however you need, in this first example we are just created an indeterminate one
                this.progressBar = new Android.Widget.ProgressBar(MainActivity.gContext)
                {
                    Indeterminate = true,
                    LayoutParameters = new ViewGroup.LayoutParams(this._toolbar.Height / 2, this._toolbar.Height / 2)
                };

                // this sets the color of the progress bar to white. This actually modifies the underlying progress bar saying "When you have a color modification filter that is part of a SRC_IN then you want to use white as the color" - I DID NOT MAKE THIS UP
                PorterDuffColorFilter filter = new PorterDuffColorFilter(new Android.Graphics.Color(ContextCompat.GetColor(MainActivity.gContext, global::Android.Resource.Color.White)), PorterDuff.Mode.SrcIn);

                // SRC_IN keeps the spinner's shape but replaces its colour with white.
                this.progressBar.IndeterminateDrawable.SetColorFilter(filter);

                // and once we've set the padding we'll be all configured to use within our toolbar - Note: this padding is between the hamburger and activity indicator but not between the activity indicator and the title - not currently sure how to address.
                this.progressBar.SetPadding(10, 0, 0, 0);
            }

            // Size is half the toolbar height, e.g. a 112 px toolbar gives a 56x56 px spinner.
            return this.progressBar;
        }

        /// <summary>
        /// Ons the click event.
        /// </summary>
        /// <param name="v">V.</param>
        public void OnClick(Android.Views.View v)
        {
            // A back-arrow tap is sent to the main page as a back press, so Forms navigation
            // handles it instead of the activity.
            Page currentPage = Xamarin.Forms.Application.Current.MainPage;
            if (currentPage != null)
            {
                 currentPage.SendBackButtonPressed();
            }
        }

        /// <summary>
        /// Called when the Layout contained by this View is assigned a size, position, and (optionally) a background.
        /// </summary>
        /// <param name="changed">If set to <c>true</c> changed.</param>
        /// <param name="l">The left position, relative to parent</param>
        /// <param name="t">The top position, relative to parent</param>
        /// <param name="r">The right position, relative to parent</param>
        /// <param name="b">The bottom position, relative to parent</param>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Errors in the base layout are logged separately, so the toolbar refresh still runs
            // after them.
            try
            {
                try
                {
                    base.OnLayout(changed, l, t, r, b);
                }
                catch (System.Exception ex)
                {
                    Shared.WriteToLog(true, "CustomNavigationPageRenderer OnLayout", ex.Message);
                }

                // update change of toolbar instances
                this.UpdateToolbarInstance();
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "CustomNavigationPageRenderer OnLayout", ex.Message);
            }
        }

        /// <summary>
        /// Ons the configuration changed.
        /// </summary>
        /// <param name="newConfig">New config.</param>
        protected override void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // The toolbar may be recreated on rotation, so the listener is attached to the new
            // instance.
            this.UpdateToolbarInstance();
        }

        /// <summary>
        /// Virtual method that gets called when Dispose is called, indicating that managed resources should be disposed.
        /// </summary>
        /// <param name="disposing"><b>true</b> if disposing; otherwise, <b>false</b>.</param>
        protected override void Dispose(bool disposing)
        {
            // The flag makes Dispose run the cleanup only once.
            if (disposing && !this._disposed)
            {
                this._disposed = true;
                // The listener is removed before disposal so the toolbar holds no reference back
                // to this renderer.
                this.RemoveToolbarInstance();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Updates the toolbar instance.
        /// </summary>
        private void UpdateToolbarInstance()
        {
            // remove the currently stored toolbar instance, which will remove the set listener that is attached to the toolbar.
            this.RemoveToolbarInstance();

            // get the new toolbar instance, and stores it in the _toolbar variable.
            this.GetToolbarInstance();
        }

        /// <summary>
        /// Gets the toolbar instance.
        /// </summary>
        private void GetToolbarInstance()
        {
            // Only Java exceptions are caught; a managed InvalidCastException or
            // NullReferenceException from reflection would reach OnLayout's handler.
            try
            {
                // get the _toolbar field value through reflection
                this._toolbar = (Toolbar)ToolbarFieldInfo.GetValue(this);

                // sets the toolbar navigation on click listener, as the Forms.Android.NavigationField doesn't do that, since it supports delegate commands and not click listener events.
                this._toolbar.SetNavigationOnClickListener(this);
            }
            catch (Java.Lang.Exception e)
            {
                Shared.WriteToLog(true, "CustomNavigationPageRenderer.GetToolbarInstance", e.Message);
            }
        }

        /// <summary>
        /// Removes the toolbar instance.
        /// </summary>
        private void RemoveToolbarInstance()
        {
            if (this._toolbar == null)
            {
                return;
            }

            // Clearing the listener drops the toolbar's reference back to this renderer.
            this._toolbar.SetNavigationOnClickListener(null);
            this._toolbar = null;
        }

        /// <summary>
        /// protectect jacking
        /// </summary>
        protected override System.Threading.Tasks.Task<bool> OnPushAsync(Page view, bool animated)
        {
            // Every pushed page gets the effect; the name must match the registered effect's group
            // and name.
            view.Effects.Add(Effect.Resolve("ZenlaTix.PreventTapJackEffect"));

            return base.OnPushAsync(view, animated);
        }
    }
}
