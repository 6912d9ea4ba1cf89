/*
 * Builds a customer view model asynchronously from a string filter dictionary, with a
 * serviceHistory flag that defaults to true.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface ICustomerViewModelFactory
    {
        Task<ICustomerViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false, bool serviceHistory = true);
    }
}
