using ZenlaTix.REST;
using System;

namespace ZenlaTix.Factory
{
    public static class MethodParmFactory
    {
        /// <summary>
        /// The form the pre-upload tables in Shared use: an output that is not also an input
        /// (inputparm false) overrides the local value, an input-output only fills it when empty;
        /// boinfobar marks the message parameter, infobar one the back office may not know.
        /// </summary>
        public static MethodParm Create(string name, string value = null, bool output = false, bool inputparm = true, Type type = null, bool boinfobar = false, bool infobar = false)
        {
            return new MethodParm(name, value, output, inputparm, boinfobar, type, infobar);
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
