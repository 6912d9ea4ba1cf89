using System;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Navigation page that asks its renderer to show or hide a busy spinner in the toolbar.
    /// </summary>
    public class CustomNavigationPage : NavigationPage
    {
        public event EventHandler OnShowActivityIndicator;
        public event EventHandler OnHideActivityIndicator;

        public CustomNavigationPage(Page root) : base(root)
        {
        }

        public void ShowSpinner()
        {
            OnShowActivityIndicator?.Invoke(this, EventArgs.Empty);
        }

        public void HideSpinner()
        {
            OnHideActivityIndicator?.Invoke(this, EventArgs.Empty);
        }
    }
}
