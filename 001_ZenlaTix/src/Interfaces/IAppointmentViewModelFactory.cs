/*
 * Builds an appointment view model asynchronously from a string filter dictionary, optionally
 * skipping its refresh.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IAppointmentViewModelFactory
    {
        Task<IAppointmentViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false);
    }
}
