using System;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Time picker that also carries a nullable selected time, since the base Time property cannot
    /// hold "no time".
    /// </summary>
    public class CustomTimePicker : TimePicker
    {
        /// <summary>
        /// Handler set by the owning CustomDateTimePicker for its clear action.
        /// </summary>
        public EventHandler _clearEvent;
        private TimeSpan? _selectedTime;

        public static readonly BindableProperty AllowClearProperty = BindableProperty.Create("AllowClear", typeof(bool), typeof(CustomTimePicker), true, BindingMode.TwoWay);
        public TimeSpan? SelectedTime
        {
            get { return _selectedTime; }
            set
            {
                _selectedTime = value;
                OnPropertyChanged("SelectedTime");
            }
        }

        public bool AllowClear
        {
            get { return (bool)GetValue(AllowClearProperty); }
            set
            {
                SetValue(AllowClearProperty, value);
                OnPropertyChanged("AllowClear");
            }
        }

        public static readonly BindableProperty CustomFontSizeProperty = BindableProperty.Create("CustomFontSize", typeof(double), typeof(CustomTimePicker), 0d, BindingMode.OneWay);
        public double CustomFontSize
        {
            get { return (double)GetValue(CustomFontSizeProperty); }
            set
            {
                SetValue(CustomFontSizeProperty, value);
                OnPropertyChanged("CustomFontSize");
            }
        }
    }
}
