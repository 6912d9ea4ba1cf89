/*
 * A DatePicker that adds a nullable SelectedDate beside the non-nullable Date, plus bindable
 * AllowClear and CustomFontSize settings given at construction. The two EventHandler fields only
 * store handlers that other code assigns; this class never invokes them.
 */
using System;
using Xamarin.Forms;

namespace ZenlaTix
{
	public class CustomDatePicker : DatePicker
	{
        public EventHandler _clearEvent;
        public EventHandler _todayEvent;
        /// <summary>
        /// Backs SelectedDate; null stands for no chosen date, which the inherited Date property
        /// cannot express.
        /// </summary>
        private DateTime? _selectedDate;

        public CustomDatePicker(bool allowClear, double customFontSize)
        {
            AllowClear = allowClear;
            CustomFontSize = customFontSize;
        }

        public static readonly BindableProperty AllowClearProperty = BindableProperty.Create("AllowClear", typeof(bool), typeof(CustomDatePicker), true, BindingMode.TwoWay);
        public DateTime? SelectedDate
        {
            get { return _selectedDate; }
            set
            {
                _selectedDate = value;
                // SelectedDate is a plain CLR property, so this call is the only change
                // notification listeners get for it.
                OnPropertyChanged("SelectedDate");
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
        /// <summary>
        /// new double {} is 0.0, so CustomFontSize defaults to zero.
        /// </summary>
        public static readonly BindableProperty CustomFontSizeProperty = BindableProperty.Create("CustomFontSize", typeof(double), typeof(CustomDatePicker), new double {}, BindingMode.OneWay);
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
