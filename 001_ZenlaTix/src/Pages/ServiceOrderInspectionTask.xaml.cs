/*
 * Builds an inspection-task page from the ServiceOrderInspectionViewModel passed to the
 * constructor, which becomes the binding context. The page adds a caption label and an editor for
 * each custom field, plus a toolbar menu when child tasks exist. Back navigation is intercepted:
 * the synchronous override hands off to an async routine that saves through the view model and
 * pops the page only when the save returns true. A one-slot semaphore stops overlapping back
 * presses from saving twice. Change handlers on the current inspection are attached in OnAppearing
 * and detached in CleanupPage, while GoToHome saves without navigating.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace ZenlaTix.Pages
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ServiceOrderInspectionTask : ContentPage, ILifetimePage
  {
    readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Pipe-separated base property names. A custom field with BaseOverride set whose Property is
    /// in this list gets true as the last argument to AddCustomField; for example, Property
    /// "MeasValue" with BaseOverride gives true.
    /// </summary>
    string visibleProps = "InspectTask|InspReq|ExpectedValue|HighValue|LowValue|MeasValue|AdjValue";
    public ServiceOrderInspectionTask(ServiceOrderInspectionViewModel inspects)
    {
      // Remove the title from the back button
      NavigationPage.SetBackButtonTitle(this, "");

      InitializeComponent();

      // Add custom fields
      var hasCustom = false;
      foreach (var cusField in inspects.CustomFields)
      {
        if (!string.IsNullOrEmpty(cusField.Caption)) CustomStack.Children.Add(Shared.AddCustomLabel(cusField, 12));
        if (cusField.LocalProperty != null)
        {
          // Reset for each field so one field's result does not carry over to the next.
          hasCustom = false;
          if (cusField.BaseOverride && visibleProps.Split('|').Contains(cusField.Property)) hasCustom = true;
          CustomStack.Children.Add(Shared.AddCustomField(cusField, "CurrentInspect", hasCustom));
        }
      }
        

      //Add More Options button when child tasks exist
      if(inspects.ChildList.Count > 0)
      {
        var toolbarItem = new ToolbarItem
        {
          Text = AppResources.sOptions,
          IconImageSource = (FileImageSource)ImageSourceCustom.FromFile("morevertical.png")
        };
        toolbarItem.Clicked += MoreOptions_Clicked;
        ToolbarItems.Add(toolbarItem);
      }
      BindingContext = inspects;
    }

    public async Task<bool> OnBackButtonPressedAsync()
    {
      try
      {
        // Waits at most one millisecond for the slot. If another back press still holds it, this
        // returns false without saving.
        if (await semaphore.WaitAsync(1))
        {
          if (await ((ServiceOrderInspectionViewModel)BindingContext).Save())
          {
            // The pop finishes before the slot is released, so a press made during navigation is
            // refused.
            if(Navigation?.NavigationStack?.Count > 0) _ = await Navigation.PopAsync();
            semaphore.Release();
            return true;
          }
          semaphore.Release();
          return false;
        }
        return false;
      }
      catch (Exception ex)
      {
        Shared.WriteToLog(false, $"{GetType()}-OnBackButtonPressed", ex.Message);
        semaphore?.Release();
        return false;
      }
    }

    protected override void OnAppearing()
    {
      base.OnAppearing();
      // Each handler is removed before it is added, so reappearing, for example after returning
      // from a child page, never attaches it twice.
      if(BindingContext != null && ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect != null)
      {
        ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect.AdjustedValueChanged -= ((ServiceOrderInspectionViewModel)BindingContext).Insp_AdjustedValueChanged;
        ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect.MeasuredValueChanged -= ((ServiceOrderInspectionViewModel)BindingContext).Insp_MeasuredValueChanged;
        ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect.InspReqChanged -= ((ServiceOrderInspectionViewModel)BindingContext).Insp_InspReqChanged;
        ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect.AdjustedValueChanged += ((ServiceOrderInspectionViewModel)BindingContext).Insp_AdjustedValueChanged;
        ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect.MeasuredValueChanged += ((ServiceOrderInspectionViewModel)BindingContext).Insp_MeasuredValueChanged;
        ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect.InspReqChanged += ((ServiceOrderInspectionViewModel)BindingContext).Insp_InspReqChanged;
      }
    }

    async void MoreOptions_Clicked(object sender, EventArgs e)
    {
      // Child task names become the sheet buttons, and the chosen name is passed to ChildCommand.
      // Cancel, or dismissing the sheet (null), does nothing.
      var action = await DisplayActionSheet(null, AppResources.sCancel, null, ((ServiceOrderInspectionViewModel)BindingContext).ChildList.ToArray());
      if (action != null && action != AppResources.sCancel) ((ServiceOrderInspectionViewModel)BindingContext).ChildCommand.Execute(action);
    }

    protected override bool OnBackButtonPressed()
    {
      // Returning true stops the default pop at once. Saving and popping happen later on the main
      // thread.
      Device.BeginInvokeOnMainThread(async () =>
      {
        await OnBackButtonPressedAsync();
      });
      return true;
    }
    public void CleanupPage()
    {
      // Undoes the subscriptions made in OnAppearing.
      if (BindingContext != null)
      {
        ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect.AdjustedValueChanged -= ((ServiceOrderInspectionViewModel)BindingContext).Insp_AdjustedValueChanged;
        ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect.MeasuredValueChanged -= ((ServiceOrderInspectionViewModel)BindingContext).Insp_MeasuredValueChanged;
        ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect.InspReqChanged -= ((ServiceOrderInspectionViewModel)BindingContext).Insp_InspReqChanged;
      }
    }

    public async Task<bool> GoToHome()
    {
      try
      {
        // Only saves and does not navigate. A failed save, or an exception that has been logged,
        // yields false.
        return await ((ServiceOrderInspectionViewModel)BindingContext).Save();
      }
      catch (Exception ex)
      {
        Shared.WriteToLog(
            true,
            "ServiceOrderInspectionTask.GoToHome", ex.Message);
        return false;
      }
    }
  }
}
