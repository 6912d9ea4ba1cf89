/*
 * Builds the partner list view model with a fresh local database link, a REST link using the same
 * filter and a database-backed logger. It then awaits Initialize, so the view model has loaded its
 * data, or skipped the refresh when SkipRefresh is set, before it is returned.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;

namespace ZenlaTix.Factory
{
    internal class PartnerViewModelFactory : IPartnerViewModelFactory
    {
        public async Task<IPartnerViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false)
        {
            var ListSource = new ListSources();
            var Items = new ObservableCollection<FSPartners>();
            IDatabaseIntegration<FSPartners> DBInt = new DatabaseIntegration<FSPartners>(true);
            IVersionSupport VersionInfo = new VersionSupport(Shared.LocalSettings);
            IRESTIntegration<FSPartners> RESTInt = new RESTIntegration<FSPartners>(filter, VersionInfo);
            var logger = LoggerFactory.Create(DatabaseHelperFactory.Create());
            IPartnerViewModel partnerViewModel = new PartnerViewModel(ListSource, Items, DBInt, RESTInt, logger, filter);
            await partnerViewModel.Initialize(SkipRefresh, HasUI, true);
            return partnerViewModel;
        }
    }
}
