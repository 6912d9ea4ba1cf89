/*
 * Asynchronously reports whether a named feature is enabled, and resets that state, returning a
 * bool.
 */
using System.Threading.Tasks;

namespace ZenlaTix.Process
{
    public interface IAppFeature       
    {
        Task<bool> IsFeatureEnabled(string featureName);
        Task<bool> ResetFeatureEnabled(string featureName);
    }
}
