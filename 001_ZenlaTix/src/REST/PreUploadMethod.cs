/*
 * Describes a remote method to run before an upload: the IDO and method names, its MethodParm
 * list, a MethodActivation setting, and an optional UpdateDependentProperty.
 */
using System.Collections.Generic;

namespace ZenlaTix.REST
{
    public class PreUploadMethod
    {
        public string IDO { get; }
        public string MethodName { get; }
        public List<MethodParm> MethodParms { get; }
        public string UpdateDependentProperty { get; }
        public MethodActivation Activation { get; }

        /// <summary>
        /// updateDependentProperty defaults to null, and the given parameter list instance is kept
        /// rather than copied.
        /// </summary>
        public PreUploadMethod(string ido, string methodName, List<MethodParm> methodParms, MethodActivation activation, string updateDependentProperty = null)
        {
            IDO = ido;
            MethodName = methodName;
            MethodParms = methodParms;
            Activation = activation;
            UpdateDependentProperty = updateDependentProperty;
        }
    }
}
