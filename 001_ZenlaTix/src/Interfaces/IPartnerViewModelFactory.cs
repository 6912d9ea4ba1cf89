/*
 * Builds a partner view model asynchronously from a filter; both flags default to false, and there
 * is no service-history flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IPartnerViewModelFactory
    {
        Task<IPartnerViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false);
    }
}
