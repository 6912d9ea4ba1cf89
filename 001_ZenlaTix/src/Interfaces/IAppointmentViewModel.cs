/*
 * Describes an appointment view model over FSSchedules, exposing the current appointment, its
 * database integration, the custom SLMobileDeviceFields and an observable list. It has Initialize,
 * refresh and Cleanup methods.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IAppointmentViewModel
    {
        FSSchedules CurrentAppt { get; set; }
        IDatabaseIntegration<FSSchedules> db { get; }
        List<SLMobileDeviceFields> CustomFields { get; set; }
        ObservableCollection<FSSchedules> Appointments { get; set; }

        void Cleanup();
        Task<bool> Initialize(bool SkipRefresh, bool HasUI = false, bool IncludeCommands = false);
        Task<bool> refresh(bool HasUI = true);
    }
}
