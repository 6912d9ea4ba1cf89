/*
 * Builds and initializes the unit list view model. Besides the usual database, REST and logging
 * dependencies, it passes in a feature checker so the view model can ask whether a named app
 * feature is enabled.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZenlaTix.Interfaces;
using ZenlaTix.Process;
using ZenlaTix.REST;
using ZenlaTix.Wrappers;

namespace ZenlaTix.Factory
{
    internal class UnitViewModelFactory : IUnitViewModelFactory
    {
        public async Task<IUnitViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false)
        {
            var ListSource = new ListSources();
            var Items = new ObservableCollection<FSUnits>();
            IDatabaseIntegration<FSUnits> DBInt = new DatabaseIntegration<FSUnits>(true);
            IVersionSupport VersionInfo = new VersionSupport(Shared.LocalSettings);
            IRESTIntegration<FSUnits> RESTInt = new RESTIntegration<FSUnits>(filter, VersionInfo);
            var logger = LoggerFactory.Create(DatabaseHelperFactory.Create());

            // The same wrapper instance goes both to AppFeature, which caches feature flags
            // through it, and to the view model.
            var essentialsWrapper = new EssentialsWrapper();

            var appFeature = new AppFeature(logger, essentialsWrapper, new RestService());

            IUnitViewModel unitViewModel = new UnitViewModel(
                ListSource,
                Items,
                DBInt, 
                RESTInt, 
                logger,
                essentialsWrapper,
                appFeature,
                filter);
            // Awaited before returning, so the caller never receives an uninitialized view model.
            await unitViewModel.Initialize(SkipRefresh, HasUI, true);
            
            return unitViewModel;
        }
    }
}
