/*
 * Exposes partner data to views: the current partner, an observable list, custom fields, the local
 * store and a REST integration for FSPartners. Initialize has no parameter defaults here, while
 * refresh defaults HasUI to true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IPartnerViewModel
    {
        FSPartners CurrentPartner { get; set; }
        IDatabaseIntegration<FSPartners> db { get; }
        IRESTIntegration<FSPartners> rest { get; }
        List<SLMobileDeviceFields> CustomFields { get; set; }
        ObservableCollection<FSPartners> Partners { get; set; }

        void Cleanup();
        Task<bool> Initialize(bool SkipRefresh, bool HasUI, bool IncludeCommands);
        Task<bool> refresh(bool HasUI = true);
    }
}
