/*
 * Assembles an incident view model from new collaborators and initializes it before returning.
 * Each call creates new collections, a local database integration for FSIncidents, a REST
 * integration that shares the caller's filter, a version support built from the shared local
 * settings, and a logger whose settings are read through a new database helper. The filter and
 * service-history flag go to the view model's constructor. SkipRefresh and HasUI reach only
 * Initialize.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZenlaTix.Factory
{
    internal class IncidentViewModelFactory : IIncidentViewModelFactory
    {
        public async Task<IIncidentViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false, bool serviceHistory = false)
        {
            ListSources listSources = new ListSources();

            ObservableCollection<FSIncidents> IncTrans = new ObservableCollection<FSIncidents>();
            IDatabaseIntegration<FSIncidents> DBIntegration = new DatabaseIntegration<FSIncidents>();
            IVersionSupport verSupport = new VersionSupport(Shared.LocalSettings);
            IRESTIntegration<FSIncidents> ResIntegration = new RESTIntegration<FSIncidents>(filter, verSupport);
            ILogger logger = LoggerFactory.Create(DatabaseHelperFactory.Create());

            ObservableCollection<LookupViewModel> WorkCodeMapList = new ObservableCollection<LookupViewModel>();
            ObservableCollection<LookupViewModel> WorkCodeListSource = new ObservableCollection<LookupViewModel>();
            // Resolve types are fixed to hours (H) and days (D), and both work-code lists start
            // empty.
            ObservableCollection<LookupViewModel> ResolveTypeListSource = new ObservableCollection<LookupViewModel>
                {
                    new LookupViewModel { field1 = "H", field2 = AppResources.sHours },
                    new LookupViewModel { field1 = "D", field2 = AppResources.sDays }
                };

            IIncidentViewModel incidentViewModel = new IncidentViewModel(
                listSources,
                IncTrans,
                DBIntegration,
                ResIntegration,
                WorkCodeMapList,
                WorkCodeListSource,
                ResolveTypeListSource,
                logger,
                filter,
                serviceHistory);
            
            // Callers get the view model only after Initialize completes, and its third argument
            // is always true here.
            await incidentViewModel.Initialize(SkipRefresh, HasUI, true);
            return incidentViewModel;
        }
    }
}
