/*
 * Holds the state of a running sync for the UI to bind to, and lets the UI cancel the sync or
 * email its log. Setters of the bound values raise PropertyChanged, and Status feeds both the
 * status line and the Detail log through a fixed order of setters.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Live progress of the running sync, shown by SyncStatusDetail. Detail is the running log of
    /// the sync: each value assigned to it, and each Status, is added as a new line, and null
    /// clears it. StatusNoDetail changes the status line without logging it. The counters match
    /// those of LOCAL_SyncStatus, which keeps them between runs.
    /// </summary>
    public class SyncStatus : INotifyPropertyChanged
    {
        public SyncStatus()
        {
            // Cancel raises no PropertyChanged, so it is only a flag for code that reads it; this
            // command just sets it to true.
            CancelCommand = new Command(() => Cancel = true);
            // DependencyService resolves IIntent each time the command runs, and the email carries
            // whatever Detail holds at that moment, with an empty recipient list.
            ShareCommand = new Command(() => DependencyService.Get<IIntent>().DoEmail(new string[0], AppResources.sSynchronization, Detail, null));
        }

        public ICommand CancelCommand { get; private set; }
        public ICommand ShareCommand { get; private set; }

        public bool Cancel { get; set; }

        private string _status;
        public string Status
        {
            get { return _status; }
            set
            {
                // StatusNoDetail runs first so the Status change is raised, then Detail appends
                // the same text, keeping the status line and log in step.
                StatusNoDetail = value;
                Detail = value;
            }
        }

        public string StatusNoDetail
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        private string _detail;
        public string Detail
        {
            get { return _detail; }
            set
            {
                // Trace: with an empty log, "A" gives "A"; then "B" gives "A" + newline + "B";
                // null resets the log. Assigning "" to a non-empty log still appends an empty
                // line.
                _detail = (value == null || string.IsNullOrEmpty(_detail)) ? value : _detail + Environment.NewLine + value;
                OnPropertyChanged(nameof(Detail));
            }
        }

        private int _percentage;
        public int Percentage
        {
            get { return _percentage; }
            set
            {
                _percentage = value;
                OnPropertyChanged(nameof(Percentage));
                // PercentageStr is computed from _percentage, so its change must be raised here
                // too; 42 shows as "42%".
                OnPropertyChanged(nameof(PercentageStr));
            }
        }

        public string PercentageStr { get { return _percentage + "%"; } }

        private int _passCount;
        public int PassCount { get { return _passCount; } set { _passCount = value; OnPropertyChanged(nameof(PassCount)); } }

        private int _insertedRecordCount;
        public int InsertedRecordCount { get { return _insertedRecordCount; } set { _insertedRecordCount = value; OnPropertyChanged(nameof(InsertedRecordCount)); } }

        private int _updatedRecordCount;
        public int UpdatedRecordCount { get { return _updatedRecordCount; } set { _updatedRecordCount = value; OnPropertyChanged(nameof(UpdatedRecordCount)); } }

        private int _deletedRecordCount;
        public int DeletedRecordCount { get { return _deletedRecordCount; } set { _deletedRecordCount = value; OnPropertyChanged(nameof(DeletedRecordCount)); } }

        private int _uploadedRecordCount;
        public int UploadedRecordCount { get { return _uploadedRecordCount; } set { _uploadedRecordCount = value; OnPropertyChanged(nameof(UploadedRecordCount)); } }

        /// <summary>
        /// These properties raise no PropertyChanged, so bindings to them do not update when they
        /// change.
        /// </summary>
        public int SyncRecordCount { get; set; }
        public string CountIDOName { get; set; }
        public int IDOInsertedRecordCount { get; set; }
        public int IDOUpdatedRecordCount { get; set; }
        public int IDODeletedRecordCount { get; set; }

        public DateTime DownloadStart { get; set; }
        public DateTime DownloadEnd { get; set; }
        public DateTime PassStart { get; set; }
        public DateTime PassEnd { get; set; }
        public DateTime UploadStart { get; set; }
        public DateTime UploadEnd { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The null-conditional call lets properties be set before anything subscribes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
