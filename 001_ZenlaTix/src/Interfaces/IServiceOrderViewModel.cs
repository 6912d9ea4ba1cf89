/*
 * Exposes service order data to views: the current order, an observable list, custom fields, the
 * local store and a ServiceHistory flag. HasUI defaults to false for Initialize but true for
 * refresh.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IServiceOrderViewModel
    {
        FSSROs CurrentSRO { get; set; }
        IDatabaseIntegration<FSSROs> db { get; }
        List<SLMobileDeviceFields> CustomFields { get; set; }
        ObservableCollection<FSSROs> SROs { get; set; }
        bool ServiceHistory { get; }

        void Cleanup();
        Task<bool> Initialize(bool SkipRefresh, bool HasUI = false, bool IncludeCommands = false);
        Task<bool> refresh(bool HasUI = true);
    }
}
