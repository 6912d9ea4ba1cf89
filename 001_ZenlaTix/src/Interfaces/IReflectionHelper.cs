/*
 * Compares and formats values by Type, and reads or sets a named property on any object.
 */
using System;

namespace ZenlaTix.Interfaces
{
    public interface IReflectionHelper
    {
        bool IsEqualTo(Type type, object oldValue, object newValue);
        string GetFormattedValue(Type type, object value);
        void SetValue(object target, string property, object value);
        object GetValue(object target, string property);
    }
}
