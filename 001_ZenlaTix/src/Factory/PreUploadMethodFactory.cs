/*
 * Creates PreUploadMethod descriptions that pair an IDO method name with its parameters and
 * activation.
 */
using ZenlaTix.REST;
using System.Collections.Generic;

namespace ZenlaTix.Factory
{
    public static class PreUploadMethodFactory
    {
        public static PreUploadMethod Create(string ido, string methodName, List<MethodParm> methodParms, MethodActivation activation)
        {
            return new PreUploadMethod(ido, methodName, methodParms, activation);
        }

        /// <summary>
        /// This overload also passes an updateDependentProperty value, which the first overload
        /// leaves out.
        /// </summary>
        public static PreUploadMethod Create(string ido, string methodName, List<MethodParm> methodParms, MethodActivation activation, string updateDependentProperty)
        {
            return new PreUploadMethod(ido, methodName, methodParms, activation, updateDependentProperty);
        }
    }
}
