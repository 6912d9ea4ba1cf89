/*
 * Exposes unit data to views: the current unit, an observable list, custom fields and the local
 * store. Initialize takes all three flags with no defaults, while refresh defaults HasUI to true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IUnitViewModel
    {
        FSUnits CurrentUnit { get; set; }
        IDatabaseIntegration<FSUnits> db { get; }
        List<SLMobileDeviceFields> CustomFields { get; set; }
        ObservableCollection<FSUnits> Units { get; set; }

        void Cleanup();
        Task<bool> Initialize(bool SkipRefresh, bool HasUI, bool IncludeCommands);
        Task<bool> refresh(bool HasUI = true);
    }
}
