/*
 * Lists the notes of the view model passed to the constructor, opens a detail page for a tapped
 * note and reloads data on pull-to-refresh. That view model stays the binding context: a selection
 * stores its note in CurrentNote before navigating, and page cleanup calls its Cleanup.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ObjectNotes : ContentPage, ILifetimePage
  {
    public ObjectNotes(ObjectNotesViewModel Notes)
    {
      NavigationPage.SetBackButtonTitle(this, "");
      InitializeComponent();
      BindingContext = Notes;
      NoteList.ItemsSource = ((ObjectNotesViewModel)BindingContext).Notes;
    }

    private void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
      if (NoteList.SelectedItem == null)
        return;
      ((ObjectNotesViewModel)BindingContext).CurrentNote = (SLObjectNotes)NoteList.SelectedItem;
      Navigation.PushAsync(new ObjectNoteDetail((ObjectNotesViewModel)BindingContext));
      // Clearing the selection lets the same note be tapped again; this raises the handler once
      // more with null, which returns early.
      NoteList.SelectedItem = null;
    }

    private async void ListRefresh(object sender, EventArgs e)
    {
      await DoRefresh();
    }

    private async Task<bool> DoRefresh()
    {
      // A refresh already in progress makes a second request return at once.
      if (IsBusy)
        return true;
      IsBusy = true;
      await Shared.DownloadData(false, true);
      IsBusy = false;
      // Stops the list's pull-to-refresh indicator after the download.
      NoteList.IsRefreshing = false;
      return true;
    }

    public void CleanupPage()
    {
      if (BindingContext == null)
        return;
      ((ObjectNotesViewModel)BindingContext).Cleanup();
    }

    public Task<bool> GoToHome()
    {
      return Task.FromResult(true);
    }
  }
}
