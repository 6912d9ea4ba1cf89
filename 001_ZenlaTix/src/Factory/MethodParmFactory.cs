using ZenlaTix.REST;
using System;

namespace ZenlaTix.Factory
{
    public static class MethodParmFactory
    {
        public static MethodParm Create(string name, string value, bool isOutput, bool overrideNullOnly, Type parmType)
        {
            // Creates a parameter that is not a message; isMessage is always false here.
            return new MethodParm(name, value, isOutput, overrideNullOnly, false, parmType);
        }

        public static MethodParm Create(string name, string value, bool isOutput, bool overrideNullOnly, bool isMessage, Type parmType)
        {
            return new MethodParm(name, value, isOutput, overrideNullOnly, isMessage, parmType);
        }

        /// <summary>
        /// Also not a message, with isOptional passed through.
        /// </summary>
        public static MethodParm Create(string name, string value, bool isOutput, bool overrideNullOnly, Type parmType, bool isOptional)
        {
            return new MethodParm(name, value, isOutput, overrideNullOnly, false, parmType, isOptional);
        }
    }
}
