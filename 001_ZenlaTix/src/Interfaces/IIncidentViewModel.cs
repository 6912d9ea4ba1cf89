/*
 * Exposes incident data to views: the current incident, an observable list, custom field
 * definitions and the local store. HasUI defaults to false for Initialize but true for refresh, so
 * leaving it out behaves differently in the two calls.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IIncidentViewModel
    {
        FSIncidents CurrentIncident { get; set; }
        IDatabaseIntegration<FSIncidents> db { get; }
        List<SLMobileDeviceFields> CustomFields { get; set; }
        ObservableCollection<FSIncidents> Incidents { get; set; }
        bool ServiceHistory { get; }

        void Cleanup();
        Task<bool> Initialize(bool SkipRefresh, bool HasUI = false, bool IncludeCommands = false);
        Task<bool> refresh(bool HasUI = true);
    }
}
