/*
 * Describes one immutable parameter of a remote method call: its name, string value and type, plus
 * flags for output, message, optional and override-null-only handling.
 */
using System;

namespace ZenlaTix.REST
{
    public class MethodParm
    {
        public string Name { get; }
        public string Value { get; }
        public Type ParmType { get; }
        public bool IsOutput { get; }
        public bool IsMessage { get; }
        public bool OverrideNullOnly { get; }
        public bool IsOptional { get; }

        /// <summary>
        /// isOptional defaults to false; the constructor takes overrideNullOnly before isMessage.
        /// </summary>
        public MethodParm(string name, string value, bool isOutput, bool overrideNullOnly, bool isMessage, Type parmType, bool isOptional = false)
        {
            Name = name;
            Value = value;
            ParmType = parmType;
            IsOutput = isOutput;
            OverrideNullOnly = overrideNullOnly;
            IsMessage = isMessage;
            IsOptional = isOptional;
        }
    }
}
