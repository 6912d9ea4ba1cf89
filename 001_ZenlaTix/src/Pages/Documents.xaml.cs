/*
 * Lists the documents stored for one table row and opens a tapped one through a platform service.
 * The constructor builds a view model filtered by table name, row pointer and storage method 'D',
 * and binds the list to its Docs collection. Pull-to-refresh downloads data again, guarded by
 * IsBusy. Selecting an item builds a file name and hands the bytes to the device's IIntent
 * service. CleanupPage releases the view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace ZenlaTix.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Documents : ContentPage, ILifetimePage
	{
		private string _TableName;
		private string _TableRowPointer;
		public Documents(String TableName, String TableRowPointer)
		{
			NavigationPage.SetBackButtonTitle(this, "");

			InitializeComponent();
			_TableName = TableName;
			_TableRowPointer = TableRowPointer;
			// Table name and row pointer go through Shared.ValueQuoted, while StorageMethod is
			// passed already quoted as 'D'.
			DocumentObjectViewModel dvm = new DocumentObjectViewModel(new Dictionary<string, string>()
			{
				{ "TableName", Shared.ValueQuoted(_TableName)},
				{ "TableRowPointer", Shared.ValueQuoted(_TableRowPointer)},
				{ "StorageMethod", "'D'"}
			}, false, TableName, TableRowPointer);
			BindingContext = dvm;

			//Bind the List to the ViewModel
			DocList.ItemsSource = dvm.Docs;
		}
		async void ListRefresh(object sender, EventArgs e)
		{
			await DoRefresh();
		}
		private async Task<bool> DoRefresh()
		{
			// A second refresh returns at once, and the running refresh clears IsRefreshing when
			// it finishes.
			if (IsBusy)
			{
				return true;
			}
			IsBusy = true;
			await Shared.DownloadData(false, true); //this will update all records - scheduled ones and all the others for the logged in details.
			IsBusy = false;
			DocList.IsRefreshing = false;
			return true;

		}
		protected override bool OnBackButtonPressed()
		{
			// On the root page the back press is consumed, so the page stays open.
			if (Navigation.NavigationStack.Count <= 1)
			{
				return true;
			}
			else
			{
				return base.OnBackButtonPressed();
			}
		}
		private void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			//Clicked on an item in the list - process it and open the file by calling Device specific code
			try
			{
				if (DocList.SelectedItem != null)
				{
					DocumentObjectAndRefViews dvi = (DocumentObjectAndRefViews)e.SelectedItem;
					if (dvi != null)
					{
						if (dvi.DocumentName != null && dvi.DocumentObject != null)
						{
							String laContentType = dvi.MediaType;
							if (dvi.MediaType == null)
								laContentType = "*/*";
							string laFileName = dvi.DocumentName;
							// The extension is appended only when missing, with or without its
							// dot: name "report" with "pdf" or ".pdf" both become "report.pdf".
							if (!dvi.DocumentName.EndsWith(dvi.DocumentExtension))
							{
								if (dvi.DocumentExtension.StartsWith("."))
								{
									laFileName = dvi.DocumentName + dvi.DocumentExtension;
								}
								else
								{
									laFileName = dvi.DocumentName + "." + dvi.DocumentExtension;

								}
							}
							DependencyService.Get<IIntent>().OpenFile(laFileName, dvi.DocumentObject, laContentType);
						}
						else
						{
							// A document lacking a name or content shows a message built from
							// resource strings instead of opening.
							DisplayAlert("", string.Format(AppResources.mIMustBeToPerform, AppResources.sApplication, AppResources.sOnLine, AppResources.sDownload), AppResources.sOK);
						}
					}
				}
				// Clearing the selection lets the same item be tapped again, since ItemSelected
				// fires only on a change.
				DocList.SelectedItem = null;
			}
			catch (Exception ex)
			{
				Shared.WriteToLog(true, "Documents OnItemSelected", ex.Message);
			}
		}

		public void CleanupPage()
		{
			if (BindingContext != null)
			{
				((DocumentObjectViewModel)BindingContext).Cleanup();
			}

		}


		/// <summary>
		/// Completes at once with true, since this page has no work to do.
		/// </summary>
		public Task<Boolean> GoToHome()
		{
			return Task.FromResult(true);
		}
	}

}
