/*
 * Builds and initializes the appointment list view model for a given filter. It creates a fresh
 * local database link, a REST link that takes the same filter, a database-backed logger, a
 * clock-off process and three fixed appointment-type lookups. It hands them all to
 * AppointmentViewModel and awaits its Initialize before returning, so callers get a view model
 * that has already loaded its data, or skipped the refresh when SkipRefresh is set.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;

namespace ZenlaTix.Factory
{
    internal class AppointmentViewModelFactory : IAppointmentViewModelFactory
    {
        public async Task<IAppointmentViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false)
        {
            var ListSource = new ListSources();

            // Built through its own factory, which opens a separate database helper from the one
            // the logger below uses.
            var clockOff = ClockOffFactory.Create();
            var Items = new ObservableCollection<FSSchedules>();
            IDatabaseIntegration<FSSchedules> DBInt = new DatabaseIntegration<FSSchedules>(true);
            IVersionSupport VersionInfo = new VersionSupport(Shared.LocalSettings);
            IRESTIntegration<FSSchedules> RESTInt = new RESTIntegration<FSSchedules>(filter, VersionInfo);
            var logger = LoggerFactory.Create(DatabaseHelperFactory.Create());
            // Fixed type lookups: field1 holds the single-letter code and field2 the localized
            // label shown for it.
            ObservableCollection<LookupViewModel> types = new ObservableCollection<LookupViewModel>()
            {
                new LookupViewModel()
                {
                    field1 = "N",
                    field2 = AppResources.sIncident
                },
                new LookupViewModel()
                {
                    field1 = "S",
                    field2 = AppResources.sSRO
                },
                new LookupViewModel()
                {
                    field1 = "C",
                    field2 = AppResources.sMiscellaneous
                }
            };

            IAppointmentViewModel appointmentViewModel = new AppointmentViewModel(
                ListSource,
                Items,
                DBInt,
                RESTInt,
                types,
                logger,
                clockOff,
                filter);
            await appointmentViewModel.Initialize(SkipRefresh, HasUI, true);
            return appointmentViewModel;
        }
    }
}
