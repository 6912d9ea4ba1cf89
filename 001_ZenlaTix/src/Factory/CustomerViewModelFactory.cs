/*
 * Builds the customer list view model from fresh database, REST and logging dependencies. It adds
 * a CustSeq of 0 to the filter when ship-tos are not to be shown, and awaits Initialize so the
 * caller receives a ready view model.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;

namespace ZenlaTix.Factory
{
    internal class CustomerViewModelFactory : ICustomerViewModelFactory
    {
        public async Task<ICustomerViewModel> Create(Dictionary<string, string> filter, bool SkipRefresh = false, bool HasUI = false, bool showShipTos = true)
        {
            var ListSource = new ListSources();
            var Items = new ObservableCollection<SLCustomers>();
            IDatabaseIntegration<SLCustomers> DBInt = new DatabaseIntegration<SLCustomers>(true);
            IVersionSupport VersionInfo = new VersionSupport(Shared.LocalSettings);
            IRESTIntegration<SLCustomers> RESTInt = new RESTIntegration<SLCustomers>(filter, VersionInfo);
            var logger = LoggerFactory.Create(DatabaseHelperFactory.Create());
            ObservableCollection<LookupViewModel> types = new ObservableCollection<LookupViewModel>();

            // A null filter is replaced here so the CustSeq entry can be added, but the REST link
            // above was already created with the caller's original filter object.
            if (filter == null)
            {
                filter = new Dictionary<string, string>();
            }
            if (!showShipTos)
            {
                // Add throws if the caller's filter already has a CustSeq key.
                filter.Add("CustSeq", "0");
            }
            ICustomerViewModel CustomerViewModel = new CustomerViewModel(
                ListSource,
                Items,
                DBInt,
                RESTInt,
                logger,
                types,
                filter,
                showShipTos);
            await CustomerViewModel.Initialize(SkipRefresh, HasUI, true);
            return CustomerViewModel;
        }
    }
}
