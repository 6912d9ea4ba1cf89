/*
 * Gathers the inputs a service order labor view model needs and constructs it without initializing
 * it. It reads the service parameters record, the partner and work code lists, the custom fields
 * set up for FSSROLabors in Sequence order, and the child IDOs whose parent is FSSROLabors. It
 * then adds fixed choices for transaction type and bill code. The SRO key, mode and flags pass
 * straight through to the constructor.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZenlaTix.Factory
{
    public static class ServiceOrderLaborVMFactory
    {
        /// <summary>
        /// sroLine and sroOper may be null. mode, SkipRefresh and inClockOff are only forwarded.
        /// </summary>
        public static async Task<ServiceOrderLaborViewModel> CreateAsync(Dictionary<string, string> filter, string sroNum, int? sroLine = null, int? sroOper = null, bool SkipRefresh = false, string mode = "A", bool inClockOff = false)
        {
            ListSources listSources = new ListSources();
            ObservableCollection<FSSROLabors> LaborTrans = new ObservableCollection<FSSROLabors>();
            DatabaseIntegration<FSSROLabors> db = new DatabaseIntegration<FSSROLabors>();
            IVersionSupport verSupport = new VersionSupport(Shared.LocalSettings);
            RESTIntegration<FSSROLabors> rest = new RESTIntegration<FSSROLabors>(filter, verSupport);
            // Transaction types are fixed to P and A, with captions taken from resources.
            ObservableCollection<LookupViewModel> typeListSource = new ObservableCollection<LookupViewModel> {
                new LookupViewModel{ field1="P", field2= AppResources.sSSSFSTransTypeP },
                new LookupViewModel{ field1="A", field2= AppResources.sSSSFSTransTypeA }
            };
            // This is read with no filter, and the view model receives whatever single record
            // comes back.
            FSParms servParm = await new DatabaseIntegration<FSParms>().GetRecordAsync(null);
            ObservableCollection<LookupViewModel> PartnerListSource = await listSources.GetPartnerListSource();
            ObservableCollection<LookupViewModel> WorkCodeListSource = await listSources.GetWorkCodeListSource();

            List<SLMobileDeviceFields> CustomFields;
            using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>())
            {
                // Filter values carry their own single quotes. Custom fields come back sorted by
                // Sequence ascending.
                CustomFields = await dbFields.GetRecordsAsync(new Dictionary<string, string> { { "IDO", "'FSSROLabors'" } }, "", 0, "Sequence ASC");
            }

            List<SLMobileDeviceChildIDOs> ChildIDOs;
            List<string> ChildIDOList = new List<string>();
            // Child IDOs are kept both as records and as a list of their ListCaption values, in
            // the order they are returned.
            using (DatabaseIntegration<SLMobileDeviceChildIDOs> dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>())
            {
                ChildIDOs = await dbFields.GetRecordsAsync(new Dictionary<string, string> { { "ParentIdoName", "'FSSROLabors'" } }, "", 0, "");
                foreach (SLMobileDeviceChildIDOs child in ChildIDOs)
                {
                    ChildIDOList.Add(child.ListCaption);
                }
            }

            // The six bill codes L, N, C, W, R and U are given to the view model in this order,
            // each with a resource caption.
            ObservableCollection<LookupViewModel> BillCodeList = new ObservableCollection<LookupViewModel> {
                new LookupViewModel{ field1="L", field2= AppResources.sSSSFSBillCodeL },
                new LookupViewModel{ field1="N", field2= AppResources.sSSSFSBillCodeN },
                new LookupViewModel{ field1="C", field2= AppResources.sSSSFSBillCodeC },
                new LookupViewModel{ field1="W", field2= AppResources.sSSSFSBillCodeW },
                new LookupViewModel{ field1="R", field2= AppResources.sSSSFSBillCodeR },
                new LookupViewModel{ field1="U", field2= AppResources.sSSSFSBillCodeU },
            };

            // These two integrations are passed on without being disposed, unlike the two scoped
            // ones above.
            DatabaseIntegration<FSPartners> dbFSPartners = new DatabaseIntegration<FSPartners>();
            DatabaseIntegration<FSWorkCodes> dbFSWorkCodes = new DatabaseIntegration<FSWorkCodes>();

            // Unlike the incident and service order factories, this one never calls Initialize.
            return new ServiceOrderLaborViewModel(
                filter,
                sroNum,
                sroLine,
                sroOper,
                SkipRefresh,
                mode,
                inClockOff,
                listSources,
                LaborTrans,
                db,
                rest,
                typeListSource,
                servParm,
                PartnerListSource,
                WorkCodeListSource,
                CustomFields,
                ChildIDOs,
                ChildIDOList,
                BillCodeList,
                dbFSPartners,
                dbFSWorkCodes);
        }
    }
}
