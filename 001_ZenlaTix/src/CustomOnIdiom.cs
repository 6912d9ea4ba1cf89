using System;
using System.Globalization;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix
{
    /// <summary>
    /// Gives the Phone, MiniTablet or Tablet text for the current display, converted to the type
    /// of the property or style setter it is set on. Display type 3 (MiniTablet) lays out as a
    /// phone but takes the MiniTablet values; any idiom other than a phone takes the Tablet ones.
    /// </summary>
    public class CustomOnIdiom : IMarkupExtension
    {
        public string Phone { get; set; }
        public string MiniTablet { get; set; }
        public string Tablet { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            string value;
            if (Shared.LocalSettings?.gDisplayType == 3)
            {
                value = MiniTablet;
            }
            else if (Device.Idiom == TargetIdiom.Phone)
            {
                value = Phone;
            }
            else
            {
                value = Tablet;
            }

            IProvideValueTarget target = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            Type type;
            if (target.TargetObject is Setter)
            {
                type = ((Setter)target.TargetObject).Property.ReturnType;
            }
            else if (target.TargetProperty is BindableProperty)
            {
                type = ((BindableProperty)target.TargetProperty).ReturnType;
            }
            else
            {
                type = ((PropertyInfo)target.TargetProperty).PropertyType;
            }

            // Types such as Thickness name their own converter; plain numbers parse invariantly.
            TypeConverterAttribute converter = type.GetTypeInfo().GetCustomAttribute<TypeConverterAttribute>();
            if (converter != null)
            {
                return ((TypeConverter)Activator.CreateInstance(Type.GetType(converter.ConverterTypeName))).ConvertFromInvariantString(value);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
