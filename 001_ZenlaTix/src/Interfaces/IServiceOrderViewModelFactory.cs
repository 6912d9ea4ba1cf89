/*
 * Builds a service order view model asynchronously from a filter; the skip-refresh, UI and
 * service-history flags all default to false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IServiceOrderViewModelFactory
    {
        Task<IServiceOrderViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false, bool serviceHistory = false);
    }
}
