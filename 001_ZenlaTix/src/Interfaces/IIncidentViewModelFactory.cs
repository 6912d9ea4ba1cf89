/*
 * Builds an incident view model asynchronously from a filter; the skip-refresh, UI and
 * service-history flags all default to false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IIncidentViewModelFactory
    {
        Task<IIncidentViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false, bool serviceHistory = false);
    }
}
