/*
 * Builds a service order view model for FSSROs and initializes it before returning. Its parts are
 * new local and REST integrations, a clock-off helper, list sources and a logger. The filter goes
 * both to the REST integration and to the view model. SkipRefresh and HasUI reach only Initialize.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZenlaTix.Factory
{
    internal class ServiceOrderViewModelFactory : IServiceOrderViewModelFactory
    {
        public async Task<IServiceOrderViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false, bool serviceHistory = false)
        {
            ListSources listSources = new ListSources();
            IClockOff clockOff = ClockOffFactory.Create();

            ObservableCollection<FSSROs> osro = new ObservableCollection<FSSROs>();
            IDatabaseIntegration<FSSROs> db = new DatabaseIntegration<FSSROs>();
            IVersionSupport verSupport = new VersionSupport(Shared.LocalSettings);
            IRESTIntegration<FSSROs> rest = new RESTIntegration<FSSROs>(filter, verSupport);
            ILogger logger = LoggerFactory.Create(DatabaseHelperFactory.Create());

            IServiceOrderViewModel serviceOrderViewModel = new ServiceOrderViewModel(listSources, osro, db, rest, logger, clockOff, filter, serviceHistory);
            // Initialize always receives true as its third argument here.
            await serviceOrderViewModel.Initialize(SkipRefresh, HasUI, true);
            return serviceOrderViewModel;
        }
    }
}
