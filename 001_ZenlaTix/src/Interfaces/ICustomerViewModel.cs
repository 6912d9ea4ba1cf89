/*
 * Describes a customer view model over SLCustomers, exposing the current customer, its database
 * integration, the custom SLMobileDeviceFields, an observable list and a ShowShipTos flag. It has
 * Initialize, refresh and Cleanup methods.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface ICustomerViewModel
    {
        SLCustomers CurrentCustomer {get; set; }
        IDatabaseIntegration<SLCustomers> db { get; }
        List<SLMobileDeviceFields> CustomFields { get; set; }
        ObservableCollection<SLCustomers> Customers { get; set; }
        bool ShowShipTos { get; }

        void Cleanup();
        Task<bool> Initialize(bool SkipRefresh, bool HasUI, bool IncludeCommands);
        Task<bool> refresh(bool HasUI = true);
    }
}
