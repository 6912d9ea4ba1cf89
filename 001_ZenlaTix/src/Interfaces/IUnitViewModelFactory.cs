/*
 * Builds a unit view model asynchronously from a filter; both flags default to false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IUnitViewModelFactory
    {
        Task<IUnitViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false);
    }
}
