/*
 * Holds a hierarchy of FSConfigs records kept in a local database and exposes them for display.
 * refresh loads the filtered list into Configs, and setting CurrentConfig then calling
 * BuildChildList fills ChildConfigs with that record's children. BuildChildList also shows the
 * first batch in ChildConfigsToDisplay, and LoadMoreAsync appends further batches, with
 * currentIndex shared between the two. GetConfig can replace the local tree with one downloaded
 * over REST. The constructor starts a background load of custom fields and child collection
 * captions, and wires the navigation commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using ZenlaTix.REST;
using ZenlaTix.Interfaces;
using ZenlaTix.Wrappers;
using ZenlaTix.Factory;
using ZenlaTix.Constant;
using ZenlaTix.Process;

namespace ZenlaTix

{
    public class UnitConfigViewModel : BaseViewModel
    {
		/// <summary>
		/// Local store for FSConfigs; LoadMoreAsync overwrites its AllRecords on every child-count
		/// lookup.
		/// </summary>
		public DatabaseIntegration<FSConfigs> db { get; set; }
		public RESTIntegration<FSConfigs> rest { get; set; }

		public ObservableCollection<FSConfigs> Configs { get; set; }
		public ObservableCollection<FSConfigs> ChildConfigs { get; set; }
		public ObservableCollection<FSConfigs> ChildConfigsToDisplay { get; set; }

        private readonly IEssentialsWrapper EssentialsWrapper;
        private readonly IAppFeature AppFeature;
        internal bool IsCSIB56120Enabled;
        private bool IsBusy = false;
        /// <summary>
        /// Page size: BuildChildList shows the first 30 children, and each LoadMoreAsync call
        /// appends up to 30 more.
        /// </summary>
        private int BatchSize = 30;

        bool _isChild;
		public bool IsChild
		{
			set { _isChild = value; RaisePropertyChanged("IsChild"); }
			get { return _isChild; }
		}
		bool _hasChildren;
		public bool HasChildren
		{
			set { _hasChildren = value; RaisePropertyChanged("HasChildren"); }
			get { return _hasChildren; }
		}

		public int UnitCompId;
		string _message;
		public string Message
		{
			set { _message = value; RaisePropertyChanged("Message"); }
			get { return _message; }
		}
		DateTime _asOfDate;
		public DateTime AsOfDate
		{
			set {
				_asOfDate = value; RaisePropertyChanged("AsOfDate");
			}
			get { return _asOfDate; }
		}

		/// <summary>
		/// The IsBusy check drops a call that arrives while an earlier one is still awaiting. Each
		/// config in the next slice gets HasChildren from a query on its own CompId. With 75
		/// children and currentIndex 30, items 30 to 59 are added and currentIndex becomes 60. The
		/// next call adds 60 to 74 and sets it to 90, so later calls find nothing to take.
		/// </summary>
		public async void LoadMoreAsync()
		{
			if (IsBusy)
			{
				return;
			}
			IsBusy = true;

			List<FSConfigs> list = ChildConfigs.Skip(currentIndex).Take(BatchSize).ToList();

			foreach (FSConfigs cfg in list)
			{
				//Get child Count
				db.AllRecords = await db.GetRecordsAsync(new Dictionary<string, string> { { "ParentId", Shared.ValueQuoted(cfg.CompId.ToString()) } }, "", 0);
				if (db.AllRecords.Count > 0)
				{
					cfg.HasChildren = true;
				}
				else
				{
					cfg.HasChildren = false;
				}
				ChildConfigsToDisplay.Add(cfg);
			}
			currentIndex = currentIndex + BatchSize;

			IsBusy = false;
		}

		/// <summary>
		/// Does anything only when there is no current config with a RowPointer, or when force is
		/// set, and only while the CSIB_56120 feature is on. The steps are: server-side prep,
		/// clearing of the old local tree, sync filtered by device, then a local refresh.
		/// </summary>
		public async void GetConfig(bool force)
		{
			if (CurrentConfig?.RowPointer == null || force)
			{
				if (await AppFeature.IsFeatureEnabled("CSIB_56120"))
				{
					if(!Shared.online)
                    {
						Device.BeginInvokeOnMainThread(() =>
						{
							Message = "Must be online to download configuration";
						});
						return;
                    }
					Device.BeginInvokeOnMainThread(() =>
					{
						Message = "Downloading configuration";
					});
					string DeviceId = await EssentialsWrapper.GetValueAsync(SecureKeys.DeviceID);
					// The prep call takes one comma-separated string: the device id, then
					// UnitCompId, then a trailing comma.
					string parms = DeviceId + "," + this.UnitCompId + ",";
					await rest.RunMethodAsync("SLMobileDeviceDatas", "MobilePrepConfigListSp", parms);

					// Removes the previously shown component and all its descendants before the
					// sync brings in the new rows.
					if(CurrentConfig?.CompId > 0)
					{
						ClearLocalConfig(CurrentConfig.CompId);
					}

					if (!await rest.SyncRecordsAsync(new Dictionary<string, string>() { { "DeviceId", Shared.ValueQuoted(DeviceId) } }, 600, "MobileConfigs"))
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							Message = "Unable to download configuration";
						});
						return;
					}

					// Passing false fills Configs on this thread before returning, so the Count
					// check and Configs[0] below see the new rows. With true, the fill would be
					// posted to the main thread and could still be pending here.
					await refresh(false);
					if (Configs.Count > 0)
					{
						CurrentConfig = Configs[0];
						BuildChildList();
						Device.BeginInvokeOnMainThread(() =>
						{
							Message = null;
						});
					}
					else
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							Message = "Unable to download configuration";
						});
					}
				}
			}
		}

		/// <summary>
		/// Direct children are deleted first, then the loop removes deeper orphans, and the
		/// component row itself goes last. A compID of 0 is ignored, because 0 is the ParentId
		/// value that marks top-level rows.
		/// </summary>
		public void ClearLocalConfig(int compID)
        {
			if(compID == 0)
            {
				return;
            }
			
			object[] param = new object[] { compID };

			//Delete any child records since they needed parent - no parent no need for children
			int cnt = db.ExecuteSQL("DELETE FROM FSConfigs WHERE ParentId = ? ", param);
			// Each pass deletes non-top-level rows whose parent row no longer exists, so one pass removes one
			// more level of descendants. The loop ends on the first pass that deletes nothing, and
			// never runs if the component had no direct children.
			while (cnt > 0)
			{
				cnt = db.ExecuteSQL("DELETE FROM FSConfigs WHERE ParentId <> 0 AND ParentId NOT IN (SELECT CompId FROM FSConfigs) ", null);
			}
			db.ExecuteSQL("DELETE FROM FSConfigs WHERE CompId = ? ", param);
		}

		/// <summary>
		/// For each direct child of parentID that has children of its own, recurses into it first
		/// and then deletes that child's direct children. The direct children of parentID are left
		/// in place. Siblings are handled concurrently through Parallel.ForEach, and every
		/// iteration writes the same cnt variable.
		/// </summary>
		private void ProcessChildrenRecursive(int parentID)
		{
			int cnt = 0;
			List<KeyValuePair<string, object>[]> data = db.ExecuteCustomQuery("Select CompId,RowPointer FROM FSConfigs WHERE ParentId = " + Shared.ValueQuoted(parentID.ToString()));
			Parallel.ForEach(data, kvp =>
			{
				object[] param = new object[] { kvp[0].Value };
				//Get child Count for Parent
				cnt = db.GetCount("Select COUNT(1) FROM FSConfigs WHERE ParentId = ?", param);
				if (cnt > 0)
				{
					ProcessChildrenRecursive(Convert.ToInt32(kvp[0].Value));
					//Delete now that children have been deleted
					db.ExecuteSQL("DELETE FROM FSConfigs WHERE ParentId = ? ", param);
				}
			});
		}
		private Dictionary<string, string> _filter;
		/// <summary>
		/// The stored filter is the WHERE input for refresh's local query; the same dictionary is
		/// also handed to the REST layer.
		/// </summary>
		public void SetFilter(Dictionary<string, string> FilterDict)
		{
			_filter = FilterDict;
			rest.SetFilter(FilterDict);
		}

		FSConfigs _currentConfig;
		/// <summary>
		/// IsChild is false only for a non-null config whose ParentId is 0; null or any nonzero
		/// ParentId gives true.
		/// </summary>
		public FSConfigs CurrentConfig
		{
			set { _currentConfig = value; RaisePropertyChanged("CurrentConfig");
				if(CurrentConfig!=null && CurrentConfig.ParentId == 0)
				{
					IsChild = false;
				}
				else
				{
					IsChild = true;
				}
			}
			get { return _currentConfig; }
		}

		private int currentIndex;
		public bool IncludeFutureRemoved;
		private bool _buildingChild;
		/// <summary>
		/// Returns true both when the build is posted and when it is skipped; false only if posting
		/// itself throws. The real work runs on the main thread because it mutates bound
		/// collections.
		/// </summary>
		public bool BuildChildList()
		{
			try
			{
				if (CurrentConfig?.RowPointer == null)
				{
					return true;
				}

				// _buildingChild stays set until the posted work finishes in its finally block, so
				// calls made during a build, such as a ShowFutureRemoved toggle, are dropped.
				if (_buildingChild)
				{
					return true;
				}

				_buildingChild = true;
				// The captured copy keeps the build on the record selected at call time, even if
				// CurrentConfig changes before the posted work runs.
				FSConfigs config = CurrentConfig;
				Device.BeginInvokeOnMainThread(async () =>
				{
					try
					{
					ChildConfigs.Clear();
					ChildConfigsToDisplay.Clear();
					currentIndex = 0;

					List<FSConfigs> children = await db.GetRecordsAsync(new Dictionary<string, string> { { "ParentId", Shared.ValueQuoted(config.CompId.ToString()) } }, "", 0);
					foreach (FSConfigs cfg in children)
					{

						// A child installed after AsOfDate is colored blue; one removed before
						// AsOfDate gets the AlertForeground color. Both are skipped unless
						// IncludeFutureRemoved is set. A null date never matches its branch, so
						// such a child is always listed.
						if (cfg.InstallDate != null && cfg.InstallDate > AsOfDate)
						{
							cfg.ColorIndicator = Color.Blue;
							if (!IncludeFutureRemoved)
							{
								continue;
							}
						}
						else if (cfg.RemoveDate != null && cfg.RemoveDate < AsOfDate)
						{
							cfg.ColorIndicator = (Color)Application.Current.Resources["AlertForeground"];
							if (!IncludeFutureRemoved)
							{
								continue;
							}
						}

						ChildConfigs.Add(cfg);

						//Get records that need to be built initially
						if (ChildConfigs.Count <= BatchSize)
						{
							ChildConfigsToDisplay.Add(cfg);
						}
					}
					// Setting currentIndex to the visible count lets LoadMoreAsync continue with
					// the first child not yet shown.
					currentIndex = ChildConfigsToDisplay.Count;
					}
					catch (Exception ex)
					{
						Shared.WriteToLog(true, "UnitConfigViewModel BuildChildList", ex.Message);
					}
					finally
					{
						_buildingChild = false;
					}
				});
				return true;
			}
			catch (Exception ex)
			{
				_buildingChild = false;
				Shared.WriteToLog(true, "UnitConfigViewModel BuildChildList", ex.Message);
				return false;
			}
		}

		ObservableCollection<LookupViewModel> _unitStatCodeListSource;
		public ObservableCollection<LookupViewModel> UnitStatCodeListSource
		{
			set { _unitStatCodeListSource = value; RaisePropertyChanged("UnitStatCodeListSource"); }
			get { return _unitStatCodeListSource; }
		}
		ListSources _listSources = new ListSources();

		public ICommand BackCommand { get; protected set; }
		public ICommand CameraCommand { get; protected set; }
		public ICommand DocumentsCommand { get; protected set; }
		public ICommand NotesCommand { get; protected set; }
		public ICommand ParentCommand { get; protected set; }
		public ICommand ShowFutureRemovedCommand { get; protected set; }
		public ICommand LoadMoreCommand { get; protected set; }

		public override void RemapKeys(string sender, LOCAL_RemapFields field)
		{

		}

		/// <summary>
		/// Builds concrete dependencies for callers that pass none.
		/// </summary>
		public UnitConfigViewModel() : this(new EssentialsWrapper(), new AppFeature(LoggerFactory.Create(DatabaseHelperFactory.Create()), new EssentialsWrapper(), new RestService(null, null, true)))
		{

		}
		 
		public UnitConfigViewModel(IEssentialsWrapper essentialsWrapper, IAppFeature appFeature)
		{
			this.Configs = new ObservableCollection<FSConfigs>();
			db = new DatabaseIntegration<FSConfigs>();
			var versionSupport = new VersionSupport(Shared.LocalSettings);
			rest = new RESTIntegration<FSConfigs>(versionSupport: versionSupport);

			ChildConfigs = new ObservableCollection<FSConfigs>();
			ChildConfigsToDisplay = new ObservableCollection<FSConfigs>();

			EssentialsWrapper = essentialsWrapper;
			AppFeature = appFeature;
			// The constructor returns once this task reaches its first await. The feature flag,
			// stat codes, CustomFields and ChildList are filled in later, so they may still be
			// unset when the view first binds.
			Task t = new Task(async () =>
			{
				IsCSIB56120Enabled = await AppFeature.IsFeatureEnabled("CSIB_56120");
				UnitStatCodeListSource = await _listSources.GetUnitStatCodeListSource();
				//Load Custom Fields and IDOs
				using (var dbFields = new DatabaseIntegration<SLMobileDeviceFields>())
				{
					// Filter values are written as quoted SQL literals; the fields come back
					// ordered by Sequence.
					List<SLMobileDeviceFields> list = await dbFields.GetRecordsAsync(new Dictionary<string, string> { { "IDO", "'FSConfigs'" } }, "", 0, "Sequence ASC");
					CustomFields = list;
					if (CustomFields.Count > 0)
					{ HasCustom = true; }
				}
				//Load IDOs
				using (var dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>())
				{
					List<SLMobileDeviceChildIDOs> list = await dbFields.GetRecordsAsync(new Dictionary<string, string> { { "ParentIdoName", "'FSConfigs'" } }, "");
					ChildCollections = list;
					ChildList = new List<string>();
					foreach (SLMobileDeviceChildIDOs child in ChildCollections)
					{
						ChildList.Add(child.ListCaption);
					}
				}

			});
			t.Start();

			// These commands ignore their parameter and act on CurrentConfig.
			BackCommand = new Command<FSConfigs>((FSConfigs nothing) =>
			{
				CurrentConfig = null;
			});

			NotesCommand = new Command<FSConfigs>(async (FSConfigs nothing) =>
			{
				ObjectNotesViewModel vm = new ObjectNotesViewModel(new Dictionary<string, string> { { "NhObjectName", "'fs_config'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentConfig.RowPointer) } }, "fs_config", CurrentConfig.RowPointer, false);
				await App.NavPage.PushAsync(new Pages.ObjectNotes(vm));
			});

			DocumentsCommand = new Command<FSConfigs>(async (FSConfigs nothing) =>
			{
				await App.NavPage.PushAsync(new Pages.Documents("fs_config", CurrentConfig.RowPointer));
			});

			CameraCommand = new Command<FSConfigs>(async (FSConfigs nothing) =>
			{
				await DependencyService.Get<IIntent>().DoCamera("fs_config", CurrentConfig.RowPointer, true);
			});

			ParentCommand = new Command<FSConfigs>(async (FSConfigs nothing) =>
			{
				// Moves up one level by loading the record whose CompId equals the current
				// ParentId; a top-level record, with ParentId 0, is left as it is.
				if (CurrentConfig.ParentId != 0)
				{
					FSConfigs cfg = await db.GetRecordAsync(new Dictionary<string, string> { { "CompId", Shared.ValueQuoted(CurrentConfig.ParentId.ToString()) } });
					CurrentConfig = cfg;
					BuildChildList();
				}
			});


			ShowFutureRemovedCommand = new Command<FSConfigs>((FSConfigs nothing) =>
			{
				BuildChildList();
			});

			// Relies on ChildCollections and CustomFields from the background load; the selection
			// is a ListCaption taken from ChildList.
			ChildCommand = new Command<string>((string selection) =>
			{
				PropertyInfo[] Properties = typeof(FSConfigs).GetRuntimeProperties().ToArray<PropertyInfo>();
				Shared.CallCustomChild(ChildCollections, selection, CurrentConfig, Properties, CustomFields);
			});

			// LoadMoreAsync is async void, so the command returns at once and IsBusy guards
			// against repeated taps.
			LoadMoreCommand = new Command(() => LoadMoreAsync());
		}

		public override void UIUpdate()
		{
		}


		/// <summary>
		/// InRefresh makes concurrent calls return false. With HasUI, the flag is cleared only
		/// inside the posted action, so a new refresh is refused until the UI list has been
		/// rebuilt.
		/// </summary>
		public override async Task<bool> refresh(bool HasUI = true)
		{
			try
			{
				if (InRefresh) { return false; }

				InRefresh = true;

				List<FSConfigs> newList = await db.GetRecordsAsync(_filter, "", 0, "CompId ASC");

				if (HasUI)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						Configs.Clear();
						foreach (FSConfigs ml in newList)
						{
							Configs.Add(ml);
						}
						NoRecords = Configs.Count == 0;
						InRefresh = false;
					});
				}
				else
				{
					Configs.Clear();
					foreach (FSConfigs ml in newList)
					{
						Configs.Add(ml);
					}
					NoRecords = Configs.Count == 0;
					InRefresh = false;
				}
				if (CurrentConfig != null)
				{
					// Rebuilds the children of the selected record; their rows are read from the
					// database and do not depend on Configs being updated yet.
					BuildChildList();
				}

				return true;
			}
			catch (Exception ex)
			{
				Shared.WriteToLog(true, "UnitConfigViewModel Refresh", ex.Message);
				InRefresh = false;
				return false;
			}
		}

		/// <summary>
		/// Releases the local database held by db after the base cleanup.
		/// </summary>
		public override void Cleanup()
		{
			base.Cleanup();
			db.Dispose(true);
		}
	}
}
