/*
 * Builds a ReflectionHelper around the caller's logger and returns it as the IReflectionHelper
 * interface.
 */
using ZenlaTix.DataAccess;
using ZenlaTix.Interfaces;

namespace ZenlaTix.Factory
{
    public static class ReflectionHelperFactory
    {
        public static IReflectionHelper Create(ILogger logger)
        {
            return new ReflectionHelper(logger);
        }
    }
}
