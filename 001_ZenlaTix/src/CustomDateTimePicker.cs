/*
 * Joins a date picker and a time picker side by side into one nullable value, SelectedDateTime.
 * User edits travel up: OnDateChanged and OnTimeChanged add the time picker's Time to the date
 * picker's Date and store the sum. Values travel down through UpdateDate, which each
 * SelectedDateTime change triggers and which copies the value into both children. The bUpdateDate
 * flag is raised around those copies so the children's Date and Time notifications are not written
 * back, and a null value shows placeholder formats instead of a date.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Xamarin.Forms;

namespace ZenlaTix
{
    public class CustomDateTimePicker : StackLayout
    {
        public readonly CustomDatePicker date;
        public readonly CustomTimePicker time;
        /// <summary>
        /// Re-entry guard: true only while UpdateDate writes the children's Date or Time, so the
        /// change handlers ignore the notifications those writes raise.
        /// </summary>
        private bool bUpdateDate;
        /// <summary>
        /// Both patterns are read once per instance from the current UI culture and restored
        /// whenever a non-null value is shown.
        /// </summary>
        private readonly string _format = CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern;
        private readonly string _timeFormat = CultureInfo.CurrentUICulture.DateTimeFormat.ShortTimePattern;

        public CustomDateTimePicker()
        {
            Orientation = StackOrientation.Horizontal;
            // AllowClear and CustomFontSize still hold their declared defaults here, true and 0;
            // later values reach the children only through the CLR setters, which forward them.
            date = new CustomDatePicker(AllowClear, CustomFontSize){_todayEvent = TodayButton_Clicked, _clearEvent = ClearButton_Clicked};
            time = new CustomTimePicker{_clearEvent = ClearButton_Clicked};
            // Widths depend on device idiom; idioms other than phone and desktop take the last
            // branch.
            if (Device.Idiom == TargetIdiom.Phone)
            {
                date.WidthRequest = Shared.GetWidth(110, 110, 200);
            }
            else if (Device.Idiom == TargetIdiom.Desktop)
            {
                date.WidthRequest = Shared.GetWidth(110, 110, 300);
            }
            else
            {
                date.WidthRequest = Shared.GetWidth(125, 125, 200);
            }
            if (Device.Idiom == TargetIdiom.Phone)
            {
                time.WidthRequest = Shared.GetWidth(110, 100, 200);
            }
            else if (Device.Idiom == TargetIdiom.Desktop)
            {
                time.WidthRequest = Shared.GetWidth(120, 120, 300);
            }
            else
            {
                time.WidthRequest = Shared.GetWidth(120, 120, 200);
            }
            Children.Add(date);
            Children.Add(time);
            date.PropertyChanged += OnDateChanged;
            time.PropertyChanged += OnTimeChanged;
            PropertyChanged += CustomDateTimePicker_PropertyChanged;
            BindingContextChanged += OnBindingContextChanged;
        }

        /// <summary>
        /// Forwards IsEnabled to both children. Only under the light theme are backgrounds swapped,
        /// to the SecondaryBackground resource when enabled and a fixed color when disabled; other
        /// themes leave them unchanged.
        /// </summary>
        private void CustomDateTimePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEnabled")
            {
                if (App.AppTheme == "light")
                {
                    if (IsEnabled)
                    {
                        date.BackgroundColor = (Color)Application.Current.Resources["SecondaryBackground"];
                        time.BackgroundColor = (Color)Application.Current.Resources["SecondaryBackground"];
                    }
                    else
                    {
                        date.BackgroundColor = Color.FromHex("FBFBFB");
                        time.BackgroundColor = Color.FromHex("FBFBFB");
                    }
                }
                date.IsEnabled = IsEnabled;
                time.IsEnabled = IsEnabled;
            }
        }

        /// <summary>
        /// Setting null makes UpdateDate show the placeholder formats; both children are then
        /// unfocused.
        /// </summary>
        private void ClearButton_Clicked(object sender, EventArgs e)
        {
            SelectedDateTime = null;
            date.Unfocus();
            time.Unfocus();
        }

        /// <summary>
        /// Takes the DateTime returned by the IIntent service from DependencyService; the children
        /// are unfocused only after that await completes.
        /// </summary>
        private async void TodayButton_Clicked(object sender, EventArgs e)
        {
            SelectedDateTime = await DependencyService.Get<IIntent>().GetTime();
            date.Unfocus();
            time.Unfocus();
        }

        /// <summary>
        /// The DateTime.Now default is evaluated once, when this static field is initialised, so it
        /// is the same moment for every instance. The callback runs only when the stored value
        /// actually changes, including changes pushed by a binding.
        /// </summary>
        public static readonly BindableProperty SelectedDateTimeProperty = BindableProperty.Create("SelectedDateTime", typeof(DateTime?), typeof(CustomDateTimePicker), DateTime.Now, BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) => ((CustomDateTimePicker)bindable).UpdateDate());
        public DateTime? SelectedDateTime
        {
            get { return (DateTime?)GetValue(SelectedDateTimeProperty); }
            set
            {
                // The CLR setter also calls UpdateDate; values pushed through a binding reach it
                // through the property-changed callback.
                SetValue(SelectedDateTimeProperty, value);
                // For a changed non-null value UpdateDate therefore runs twice; the second pass
                // finds the children's SelectedDate and SelectedTime already matching and only
                // reapplies time visibility.
                UpdateDate();
            }
        }

        public static readonly BindableProperty AllowClearProperty = BindableProperty.Create("AllowClear", typeof(bool), typeof(CustomDateTimePicker), true, BindingMode.TwoWay);
        public bool AllowClear
        {
            get { return (bool)GetValue(AllowClearProperty); }
            set
            {
                SetValue(AllowClearProperty, value);
                date.AllowClear = AllowClear;
                time.AllowClear = AllowClear;
            }
        }

        /// <summary>
        /// Hides or shows the time picker; UpdateDate reapplies the same visibility on every call.
        /// </summary>
        public static readonly BindableProperty AllowTimeProperty = BindableProperty.Create("AllowTime", typeof(bool), typeof(CustomDateTimePicker), true, BindingMode.TwoWay);
        public bool AllowTime
        {
            get { return (bool)GetValue(AllowTimeProperty); }
            set
            {
                SetValue(AllowTimeProperty, value);
                time.IsVisible = AllowTime;
            }
        }

        public static readonly BindableProperty CustomFontSizeProperty = BindableProperty.Create("CustomFontSize", typeof(double), typeof(CustomDateTimePicker), new double{}, BindingMode.OneWay);
        public double CustomFontSize
        {
            get { return (double)GetValue(CustomFontSizeProperty); }
            set
            {
                SetValue(CustomFontSizeProperty, value);
                date.CustomFontSize = value;
                time.CustomFontSize = value;
            }
        }

        /// <summary>
        /// Turns a user change of the time picker into SelectedDateTime, skipped while UpdateDate
        /// is writing.
        /// </summary>
        private void OnTimeChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            if (bUpdateDate)
            {
                return;
            }

            if (eventArgs.PropertyName == TimePicker.TimeProperty.PropertyName)
            {
                DateTime? selectedDateTime = SelectedDateTime;
                DateTime d = date.Date.Add(time.Time);
                // True when SelectedDateTime is null or differs from date.Date plus time.Time.
                if (!selectedDateTime.HasValue || ((selectedDateTime.HasValue ? (selectedDateTime.GetValueOrDefault() != d) : true) == true))
                {
                    // UWP case: when the picker's time has zero seconds and the stored value is
                    // more than 0 and less than 60 seconds later than date plus time, the handler
                    // returns and the stored seconds survive. Example: stored 10:30:45, picker
                    // 10:30:00, difference 45 seconds, nothing is written.
                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        if (SelectedDateTime.HasValue)
                        {
                            if(time.Time.Seconds == 0)
                            {
                                d = SelectedDateTime.Value;
                                double totalSeconds1 = d.Subtract(date.Date.Add(time.Time)).TotalSeconds;
                                if (totalSeconds1 < 60)
                                {
                                    d = SelectedDateTime.Value;
                                    double totalSeconds2 = d.Subtract(date.Date.Add(time.Time)).TotalSeconds;
                                    if (totalSeconds2 > 0)
                                    {
                                        var ti = time.Time;
                                        d = SelectedDateTime.Value;
                                        ti.Add(new TimeSpan(d.Subtract(date.Date.Add(time.Time)).Ticks));
                                        return;
                                    }
                                }
                            }
                        }
                    }

                    // Otherwise the sum is stored, which runs UpdateDate. After a clear the date
                    // picker sits on 1 January of the current year, so choosing only a time yields
                    // that date plus the chosen time.
                    d = date.Date;
                    SelectedDateTime = d.Add(time.Time);
                }
            }
        }

        /// <summary>
        /// Turns a user change of the date picker into SelectedDateTime; IsFocused changes return
        /// before anything else.
        /// </summary>
        private void OnDateChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            if (eventArgs.PropertyName == "IsFocused")
            {
                return;
            }

            if (bUpdateDate)
            {
                return;
            }

            if (eventArgs.PropertyName == DatePicker.DateProperty.PropertyName)
            {
                // A clear does not reset the time picker's Time, so a date picked after clearing
                // is combined with the last time it held.
                DateTime d = date.Date;
                SelectedDateTime = d.Add(time.Time);             
            }
        }

        public void UpdateDate()
        {
            try
            {
                if (SelectedDateTime.HasValue)
                {
                    DateTime? dtSelected1 = date.SelectedDate;
                    DateTime? selectedDT = SelectedDateTime;
                    DateTime dtSelected2 = selectedDT.Value.Date;
                    TimeSpan? tsSelected1 = time.SelectedTime;
                    DateTime? sdt = SelectedDateTime;
                    DateTime d = sdt.Value;
                    TimeSpan tsSelected2 = d.TimeOfDay;
                    // Children are rewritten only when either nullable mirror is null or differs
                    // from the value's date or time of day.
                    if (((dtSelected1.HasValue ? (dtSelected1.GetValueOrDefault() != dtSelected2) : true) == true)
                        || ((tsSelected1.HasValue ? (tsSelected1.GetValueOrDefault() != tsSelected2) : true) == true))
                    {
                        // OnDateChanged reacts only to the Date property, so setting SelectedDate
                        // here needs no guard.
                        date.SelectedDate = SelectedDateTime.Value.Date;
                        time.SelectedTime = SelectedDateTime.Value.TimeOfDay;
                        // Guarded because these writes raise Time and Date notifications, which
                        // would otherwise call back into SelectedDateTime.
                        bUpdateDate = true;
                        time.Time = SelectedDateTime.Value.TimeOfDay;
                        date.Date = SelectedDateTime.Value.Date;
                        date.Format = _format;
                        time.Format = _timeFormat;
                        bUpdateDate = false;
                    }
                }
                else
                {
                    // Null branch: the date picker is parked on 1 January of the current year
                    // under the guard, and both formats become an underscore placeholder so no
                    // real date or time is displayed.
                    bUpdateDate = true;
                    date.Date = new DateTime(DateTime.Now.Year, 1, 1);
                    date.SelectedDate = null;
                    time.SelectedTime = null;
                    bUpdateDate = false;
                    date.Format = "__________";
                    time.Format = "__________";
                }
                time.IsVisible = AllowTime;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "CustomDateTimePicker.UpdateDate", ex.Message, true, null, null);
                bUpdateDate = false;
            }
        }

        /// <summary>
        /// Re-syncs the children when the binding context changes.
        /// </summary>
        private void OnBindingContextChanged(object sender, EventArgs eventArgs)
        {
            UpdateDate();
        }
    }
}
