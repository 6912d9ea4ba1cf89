/*
 * Builds display-ready lookup lists for picker screens. Each Get...ListSource method opens a
 * DatabaseIntegration<T> for one record type and awaits GetRecordsAsync with a filter or null and
 * a sort clause. It then copies each returned record into a LookupViewModel as up to five
 * caption/value pairs, with captions taken from AppResources plus a trailing colon. Methods that
 * take key arguments first build a dictionary of quoted column values, which limits the records to
 * one parent such as an item, warehouse, SRO or measure type. The SRO and incident methods also
 * report whether a given reference appears among the rows, and three public SQL strings describe
 * customer, item and unit searches in the same label/field column layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZenlaTix.REST;

namespace ZenlaTix
{
    /// <summary>
    /// Apart from the three search strings it keeps no state between calls: every list method
    /// creates, uses and disposes its own DatabaseIntegration, so no method here depends on another
    /// having run first.
    /// </summary>
    public class ListSources
    {
        /// <summary>
        /// SQL text for a customer search whose aliases label1..label4 and field1..field4 use the
        /// same names as the LookupViewModel properties that GetCustomerListSource fills. Each ?
        /// sits inside a LIKE '%?%' pattern over six columns. The OR group is parenthesized, so the
        /// always-true AND (1=1) applies to all six tests and leaves the result unchanged. label4
        /// is (sAddress.Length + 2) * 2 spaces, e.g. 18 for a seven-letter caption. In standard
        /// SQL, || yields NULL for field4 when City, State or Zip is NULL.
        /// </summary>
        public string CustomerSearchString = $"SELECT '{AppResources.sCustomer}:' AS label1, " +
$"CustNum AS field1, " +
$"'{AppResources.sName}:' AS label2, " +
$"Name AS field2, " +
$"'{AppResources.sAddress}:' AS label3, " +
$"Addr_1 AS field3, " +
$"'{"".PadLeft((AppResources.sAddress.Length + 2) * 2)}' AS label4, " +
$"(City || ' ' || State || ' ' || Zip) AS field4 " +
$"FROM SLCustomers " +
$"WHERE (CustNum LIKE '%?%' OR Name LIKE '%?%' OR Addr_1 LIKE '%?%' OR City LIKE '%?%' OR State LIKE '%?%' OR Zip LIKE '%?%') AND (1=1) " +
$"ORDER BY Name ASC LIMIT 25";

        /// <summary>
        /// Item search in the same layout, reading SLItems sorted by Item and capped at 25 rows.
        /// With no AND clause, the OR chain needs no parentheses. The two quantity columns also
        /// appear in LIKE tests. They come back unformatted, whereas GetItemListSource formats them
        /// with "N".
        /// </summary>
        public string ItemSearchString = $"SELECT '{AppResources.sItem}:' AS label1, " +
$"Item AS field1, " +
$"'{AppResources.sDescription}:' AS label2, " +
$"Description AS field2, " +
$"'{AppResources.sOnHand}:' AS label3, " +
$"DerQtyOnHand AS field3, " +
$"'{AppResources.sAvailable}:' AS label4, " +
$"DerQtyAvail AS field4 " +
$"FROM SLItems " +
$"WHERE Description LIKE '%?%' OR Item LIKE '%?%' OR DerQtyOnHand LIKE '%?%' OR DerQtyAvail LIKE '%?%' " +
$"ORDER BY Item ASC LIMIT 25";

        /// <summary>
        /// Unit search with five label/field pairs in the order GetUnitListSource uses: serial
        /// number, description, item, ship-to name and status code. Like the other two strings, it
        /// is built from AppResources when the instance is constructed, so its captions keep the
        /// values current at that moment.
        /// </summary>
        public string UnitSearchString = $"SELECT '{AppResources.sUnit}:' AS label1, " +
$"SerNum AS field1, " +
$"'{AppResources.sDescription}:' AS label2, " +
$"Description AS field2, " +
$"'{AppResources.sItem}:' AS label3, " +
$"Item AS field3, " +
$"'{AppResources.sShipTo}:' AS label4, " +
$"ShipToName AS field4, " +
$"'{AppResources.sStatus}:' AS label5, " +
$"UnitStatCode AS field5 " +
$"FROM FSUnits " +
$"WHERE SerNum LIKE '%?%' OR Description LIKE '%?%' OR Item LIKE '%?%' OR ShipToName LIKE '%?%' OR UnitStatCode LIKE '%?%' " +
$"ORDER BY SerNum ASC LIMIT 25";


        /// <summary>
        /// Lists all partners sorted by Name, with PartnerId as field1 and Name as field2. It
        /// passes a null filter, so it shows whatever GetRecordsAsync returns unfiltered. An empty
        /// result yields an empty collection, never null. The collection is created outside the
        /// using block, so it stays usable after the DatabaseIntegration is disposed.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetPartnerListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            // The using statement disposes the DatabaseIntegration even if GetRecordsAsync throws.
            // The exception then reaches the caller and no partial list is returned.
            using (DatabaseIntegration<FSPartners> col = new DatabaseIntegration<FSPartners>())
            {
                // The arguments are the filter, an empty string, 0 and the sort clause. The result
                // is stored on col.AllRecords and read back by index, so rows appear in exactly
                // the order GetRecordsAsync returns.
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Name ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    // Each record gets a new LookupViewModel, and captions are rebuilt per row
                    // with a colon appended, e.g. a caption "Name" becomes "Name:".
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].PartnerId,
                        field2 = col.AllRecords[i].Name,
                        label1 = AppResources.sSSSFSPartner + ":",
                        label2 = AppResources.sName + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Sales reasons sorted by Description rather than by code, with three pairs: ReasonCode,
        /// Description and ReasonClass.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetReasonListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<SLReasons> col = new DatabaseIntegration<SLReasons>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].ReasonCode,
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].ReasonClass,
                        label1 = AppResources.sReasonCode + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sReasonClass + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Warehouses sorted by Name. field1 holds the Whse code, the same value GetLotListSource
        /// and GetLocListSource take as their Whse argument.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetWhseListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<SLWhses> col = new DatabaseIntegration<SLWhses>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Name ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].Whse,
                        field2 = col.AllRecords[i].Name,
                        label1 = AppResources.sWhse + ":",
                        label2 = AppResources.sName + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// General service reasons sorted by Description. GetFSReasonSpecListSource filters on the
        /// same ReasonGen column that this method puts in field1.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetFSReasonListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSReasons> col = new DatabaseIntegration<FSReasons>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].ReasonGen,
                        field2 = col.AllRecords[i].Description,
                        label1 = AppResources.sGeneral + ":",
                        label2 = AppResources.sDescription + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Specific reasons for one general reason, sorted by Description. It needs ReasonGen, and
        /// the rows are only those stored under it.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetFSReasonSpecListSource(string ReasonGen)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSReasonSpecs> col = new DatabaseIntegration<FSReasonSpecs>())
            {
                Dictionary<string, string> f = new Dictionary<string, string>();
                // The value passes through Shared.ValueQuoted before it is stored under its column
                // name. Dictionary.Add would throw on a repeated key, but each key is added once.
                f.Add("ReasonGen", Shared.ValueQuoted(ReasonGen));
                // The filter goes to GetRecordsAsync only. The lot, location, SRO line, operation,
                // response and card methods also hand it to the DatabaseIntegration constructor.
                col.AllRecords = await col.GetRecordsAsync(f, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    // field3 and field4 carry the duration value and its units, and only field3
                    // gets a caption. Duration is turned into text with its default ToString.
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].ReasonSpec,
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].Duration.ToString(),
                        field4 = col.AllRecords[i].DurationUnits,
                        label1 = AppResources.sSpecific + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sDuration + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// General resolution codes sorted by Description. field1 is ResCodeGen, the column
        /// GetFSResolutionSpecListSource filters on.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetFSResolutionListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSResolutions> col = new DatabaseIntegration<FSResolutions>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].ResCodeGen,
                        field2 = col.AllRecords[i].Description,
                        label1 = AppResources.sGeneral + ":",
                        label2 = AppResources.sDescription + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// The parameter is named ResolutionGen, but it is stored under the ResCodeGen column key.
        /// Only two pairs are filled, the specific code and its description.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetFSResolutionSpecListSource(string ResolutionGen)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSResolutionSpecs> col = new DatabaseIntegration<FSResolutionSpecs>())
            {
                Dictionary<string, string> f = new Dictionary<string, string>();
                f.Add("ResCodeGen", Shared.ValueQuoted(ResolutionGen));
                col.AllRecords = await col.GetRecordsAsync(f, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].ResCodeSpec,
                        field2 = col.AllRecords[i].Description,
                        label1 = AppResources.sSpecific + ":",
                        label2 = AppResources.sDescription + ":",
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Card systems sorted by their Id rather than by name, with four pairs: Id, system name,
        /// bank code and currency code.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetCardSystemListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<CCISystems> col = new DatabaseIntegration<CCISystems>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "CardSystemId ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].CardSystemId,
                        field2 = col.AllRecords[i].CardSystem,
                        field3 = col.AllRecords[i].BankCode,
                        field4 = col.AllRecords[i].CurrCode,
                        label1 = AppResources.sCardSystemID + ":",
                        label2 = AppResources.sCardSystem + ":",
                        label3 = AppResources.sBankCode + ":",
                        label4 = AppResources.sCurrCode + ":",
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Returns every SRO sorted by SroNum and also tells whether validateref is one of them.
        /// This lets a caller fill a picker and check a typed reference with a single query.
        /// </summary>
        public async Task<ValidListSource> GetSROListSource(string validateref)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            ValidListSource ret = new ValidListSource();
            using (DatabaseIntegration<FSSROs> col = new DatabaseIntegration<FSSROs>())
            {
                // IsValid starts false and only the loop can set it to true, so an empty result
                // always reports false.
                ret.IsValid = false;
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "SroNum ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].SroNum,
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].ShpToName,
                        field4 = col.AllRecords[i].StatCode,
                        label1 = AppResources.sSRO + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sShipTo + ":",
                        label4 = AppResources.sStatus + ":"
                    });
                    // String == is an ordinal, case-sensitive comparison, and the loop does not
                    // stop at a match, so all rows are still added. Example: validateref "S100"
                    // against records S099 and S100 gives two rows and IsValid true, while "s100"
                    // gives false. A null validateref matches only a record whose SroNum is null.
                    if (col.AllRecords[i].SroNum == validateref)
                        ret.IsValid = true;
                }
            }
            // Both parts are set after the using block ends, so the returned object holds plain
            // view models that do not depend on the disposed DatabaseIntegration.
            ret.ListSource = listSource;
            return ret;
        }

        /// <summary>
        /// Same pattern as GetSROListSource, keyed on IncNum and sorted by it, with five pairs.
        /// IncDate is shown through its default ToString, so its format follows that type's
        /// default.
        /// </summary>
        public async Task<ValidListSource> GetIncidentListSource(string validateref)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            ValidListSource ret = new ValidListSource();
            using (DatabaseIntegration<FSIncidents> col = new DatabaseIntegration<FSIncidents>())
            {
                ret.IsValid = false;
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "IncNum ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].IncNum,
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].ShpToName,
                        field4 = col.AllRecords[i].IncDate.ToString(),
                        field5 = col.AllRecords[i].StatCode,
                        label1 = AppResources.sIncident + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sShipTo + ":",
                        label4 = AppResources.sDate + ":",
                        label5 = AppResources.sStatus + ":"
                    });
                    // An incident number that differs only in letter case does not count as a
                    // match, and a later duplicate leaves IsValid true.
                    if (col.AllRecords[i].IncNum == validateref)
                        ret.IsValid = true;
                }
            }
            ret.ListSource = listSource;
            return ret;
        }


        /// <summary>
        /// Appointment statuses sorted by Description. Closed is shown through ToString, so field3
        /// holds that value's default text rather than a localized word.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetApptStatListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSApptStats> col = new DatabaseIntegration<FSApptStats>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].ApptStat,
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].Closed.ToString(),
                        label1 = AppResources.sStatus + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sClosed + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Inspection types sorted by Description, as two pairs of code and description.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetInspectTypeListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSInspectTypes> col = new DatabaseIntegration<FSInspectTypes>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].InspectType,
                        field2 = col.AllRecords[i].Description,
                        label1 = AppResources.sSSSFSInspectionType + ":",
                        label2 = AppResources.sDescription + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Operation codes sorted by Description. field1 holds OperCode, the same column
        /// GetSROOperListSource shows in field5.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetOperCodeListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSOperCodes> col = new DatabaseIntegration<FSOperCodes>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].OperCode,
                        field2 = col.AllRecords[i].Description,
                        label1 = AppResources.sSSSFSOperationCode + ":",
                        label2 = AppResources.sDescription + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Same shape as GetApptStatListSource, but reads FSStatCodes. Closed becomes field3
        /// through ToString.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetStatCodeListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSStatCodes> col = new DatabaseIntegration<FSStatCodes>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].StatCode,
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].Closed.ToString(),
                        label1 = AppResources.sStatus + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sClosed + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Unit status codes sorted by Description. The Down value is shown as text in field3.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetUnitStatCodeListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSUnitStatCodes> col = new DatabaseIntegration<FSUnitStatCodes>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].UnitStatCode,
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].Down.ToString(),
                        label1 = AppResources.sStatus + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sDown + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Priority codes sorted by Description, as two pairs of code and description.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetPriorCodeListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSPriorCodes> col = new DatabaseIntegration<FSPriorCodes>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].PriorCode,
                        field2 = col.AllRecords[i].Description,
                        label1 = AppResources.sSSSFSPriorityCode + ":",
                        label2 = AppResources.sDescription + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Customers sorted by Name. The optional filter is passed unchanged, so the default null
        /// gives an unfiltered query and a caller's dictionary keys act as column names.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetCustomerListSource(Dictionary<string, string> filter = null)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<SLCustomers> col = new DatabaseIntegration<SLCustomers>())
            {
                col.AllRecords = await col.GetRecordsAsync(filter, "", 0, "Name ASC");
                // Computed once before the loop and shared by every row. It repeats the space
                // padding that CustomerSearchString builds for label4.
                string s = "".PadLeft((AppResources.sAddress.Length + 2) *2);
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    // field1 is DerCustNumSeq, while the search string returns CustNum.
                    // String.Join treats null elements as empty, so a null State gives "City  Zip"
                    // with two spaces instead of a null field4.
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].DerCustNumSeq,
                        field2 = col.AllRecords[i].Name,
                        field3 = col.AllRecords[i].Addr_1,
                        field4 = String.Join(" ", new string[] { col.AllRecords[i].City, col.AllRecords[i].State, col.AllRecords[i].Zip}),
                        label1 = AppResources.sCustomer + ":",
                        label2 = AppResources.sName + ":",
                        label3 = AppResources.sAddress + ":",
                        label4 = s
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Items sorted by Item. It passes 100 as the third GetRecordsAsync argument, where most
        /// other methods pass 0.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetItemListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<SLItems> col = new DatabaseIntegration<SLItems>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 100, "Item ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    // Only this list sets orientation to StackOrientation.Horizontal, and the rest
                    // leave it at its default. The "N" format groups digits and shows two decimals
                    // under the current culture, e.g. 1234.5 gives "1,234.50" under en-US.
                    listSource.Add(new LookupViewModel
                    {
                        orientation = StackOrientation.Horizontal,
                        field1 = col.AllRecords[i].Item,
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].DerQtyOnHand.ToString("N"),
                        field4 = col.AllRecords[i].DerQtyAvail.ToString("N"),
                        label1 = AppResources.sItem + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sOnHand + ":",
                        label4 = AppResources.sAvailable + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Units sorted by SerNum, also passing 100 as the third argument. The five pairs follow
        /// the column order of UnitSearchString.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetUnitListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSUnits> col = new DatabaseIntegration<FSUnits>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 100, "SerNum ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].SerNum,
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].Item,
                        field4 = col.AllRecords[i].ShipToName,
                        field5 = col.AllRecords[i].UnitStatCode,
                        label1 = AppResources.sUnit + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sItem + ":",
                        label4 = AppResources.sShipTo + ":",
                        label5 = AppResources.sStatus + ":"
                    });
                }
            }
            return listSource;
        }


        /// <summary>
        /// Units of measure sorted by Description, as two pairs of UM code and description.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetUMListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<SLUMs> col = new DatabaseIntegration<SLUMs>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].UM,
                        field2 = col.AllRecords[i].Description,
                        label1 = AppResources.sUM + ":",
                        label2 = AppResources.sDescription + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Lots for one item at one warehouse location, sorted by Lot. All three keys must be
        /// supplied, because each one becomes a filter entry.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetLotListSource(string Item, string Whse, string Loc)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            Dictionary<string, string> filter = new Dictionary<string, string>();
            // Three entries narrow the rows to one item, warehouse and location. The same
            // dictionary is given to both the constructor and GetRecordsAsync.
            filter.Add("Item", Shared.ValueQuoted(Item));
            filter.Add("Whse", Shared.ValueQuoted(Whse));
            filter.Add("Loc", Shared.ValueQuoted(Loc));
            using (DatabaseIntegration<SLLotLocs> col = new DatabaseIntegration<SLLotLocs>(filter))
            {
                col.AllRecords = await col.GetRecordsAsync(filter, "", 0, "Lot ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    // Only two pairs: the lot and its on-hand quantity, formatted with "N" as in
                    // GetItemListSource.
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].Lot,
                        field2 = col.AllRecords[i].QtyOnHand.ToString("N"),
                        label1 = AppResources.sLot + ":",
                        label2 = AppResources.sOnHand + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Item locations in one warehouse, sorted by Loc. LocType codes are turned into localized
        /// words.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetLocListSource(string Item, string Whse)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            // Declared outside the loop but reassigned on every pass. Every switch branch sets it,
            // so a value never carries over from an earlier record.
            String locType;
            Dictionary<string, string> filter = new Dictionary<string, string>();
            filter.Add("Item", Shared.ValueQuoted(Item));
            filter.Add("Whse", Shared.ValueQuoted(Whse));
            using (DatabaseIntegration<SLItemLocs> col = new DatabaseIntegration<SLItemLocs>(filter))
            {
                col.AllRecords = await col.GetRecordsAsync(filter, "", 0, "Loc ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    // Exact, case-sensitive match. "S" maps to sStock and "T" to sTransit. Any
                    // other value, including lowercase or null, leaves field5 null while label5 is
                    // still set.
                    switch (col.AllRecords[i].LocType)
                    {
                        case "S":
                            locType = AppResources.sStock;
                            break;
                        case "T":
                            locType = AppResources.sTransit;
                            break;
                        default:
                            locType = null;
                            break;
                    }
                    // field4 holds MrbFlag through ToString under the sNettable caption. Rank and
                    // QtyOnHand are turned into text, with the quantity using "N".
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].Loc,
                        field2 = col.AllRecords[i].Rank.ToString(),
                        field3 = col.AllRecords[i].QtyOnHand.ToString("N"),
                        field4 = col.AllRecords[i].MrbFlag.ToString(),
                        field5 = locType,
                        label1 = AppResources.sLocation + ":",
                        label2 = AppResources.sRank + ":",
                        label3 = AppResources.sOnHand + ":",
                        label4 = AppResources.sNettable + ":",
                        label5 = AppResources.sLocationType + ":",
                    });
                }
            }
            return listSource;
        }
        /// <summary>
        /// Lines of one SRO, sorted by SroLine. field1 is the line number as text, and field3
        /// repeats the SroNum that was used as the filter.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetSROLineListSource(string SroNum)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            Dictionary<string, string> filter = new Dictionary<string, string>();
            filter.Add("SroNum", Shared.ValueQuoted(SroNum));
            using (DatabaseIntegration<FSSROLines> col = new DatabaseIntegration<FSSROLines>(filter))
            {
                col.AllRecords = await col.GetRecordsAsync(filter, "", 0, "SroLine ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].SroLine.ToString(),
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].SroNum,
                        field4 = col.AllRecords[i].SerNum,
                        field5 = col.AllRecords[i].Item,

                        label1 = AppResources.sLine + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sSRO + ":",
                        label4 = AppResources.sUnit + ":",
                        label5 = AppResources.sItem + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Operations for one SRO line, sorted by SroOper. Both keys are required, because the SRO
        /// number and line together select the rows.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetSROOperListSource(string SroNum, int SroLine)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            Dictionary<string, string> filter = new Dictionary<string, string>();
            filter.Add("SroNum", Shared.ValueQuoted(SroNum));
            // The integer line number is turned into a string before ValueQuoted, so it goes
            // through the same quoting as the text keys. For example, 10 becomes "10" first.
            filter.Add("SroLine", Shared.ValueQuoted(SroLine.ToString()));
            using (DatabaseIntegration<FSSROOpers> col = new DatabaseIntegration<FSSROOpers>(filter))
            {
                col.AllRecords = await col.GetRecordsAsync(filter, "", 0, "SroOper ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].SroOper.ToString(),
                        field2 = col.AllRecords[i].Description,
                        field3 = col.AllRecords[i].SroNum,
                        field4 = col.AllRecords[i].SroLine.ToString(),
                        field5 = col.AllRecords[i].OperCode,

                        label1 = AppResources.sOperation + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sSRO + ":",
                        label4 = AppResources.sLine + ":",
                        label5 = AppResources.sSSSFSOperationCode + ":"
                    });
                }
            }
            return listSource;
        }


        /// <summary>
        /// Work codes sorted by Description, as two pairs of code and description.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetWorkCodeListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSWorkCodes> col = new DatabaseIntegration<FSWorkCodes>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].WorkCode,
                        field2 = col.AllRecords[i].Description,
                        label1 = AppResources.sSSSFSWorkCode + ":",
                        label2 = AppResources.sDescription + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Miscellaneous codes sorted by Description, with the same two-pair layout as the work
        /// codes.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetMiscCodeListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSMiscCodes> col = new DatabaseIntegration<FSMiscCodes>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "Description ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].MiscCode,
                        field2 = col.AllRecords[i].Description,
                        label1 = AppResources.sSSSFSMiscCode + ":",
                        label2 = AppResources.sDescription + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Payment types sorted by PayDesc, the description column, with four pairs. ReimbPartner
        /// is shown as text through ToString, and VendNum goes into field4.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetFSPayTypeListSource()
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            using (DatabaseIntegration<FSPayTypes> col = new DatabaseIntegration<FSPayTypes>())
            {
                col.AllRecords = await col.GetRecordsAsync(null, "", 0, "PayDesc ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].FsPayType,
                        field2 = col.AllRecords[i].PayDesc,
                        field3 = col.AllRecords[i].ReimbPartner.ToString(),
                        field4 = col.AllRecords[i].VendNum,
                        label1 = AppResources.sPaymentType + ":",
                        label2 = AppResources.sDescription + ":",
                        label3 = AppResources.sSSSFSReimbursePartner + ":",
                        label4 = AppResources.sVendor + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Allowed responses for one measure type, sorted by Response. Failure is shown through
        /// ToString as the second pair.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetMeasRespListSource(string MeasType)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            Dictionary<string, string> filter = new Dictionary<string, string>();
            filter.Add("MeasType", Shared.ValueQuoted(MeasType));
            using (DatabaseIntegration<FSMeasTypeResps> col = new DatabaseIntegration<FSMeasTypeResps>(filter))
            {
                col.AllRecords = await col.GetRecordsAsync(filter, "", 0, "Response ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].Response,
                        field2 = col.AllRecords[i].Failure.ToString(),
                        label1 = AppResources.sResponse + ":",
                        label2 = AppResources.sFailure + ":"
                    });
                }
            }
            return listSource;
        }

        /// <summary>
        /// Cards on file for one customer and ship-to sequence under one card system, sorted by
        /// CardNum. CustSeq is an integer and is turned into a string before quoting. The three
        /// filter keys must all match.
        /// </summary>
        public async Task<ObservableCollection<LookupViewModel>> GetCustomerCardsListSource(string CardSystemId, string CustNum, int CustSeq)
        {
            ObservableCollection<LookupViewModel> listSource = new ObservableCollection<LookupViewModel>();
            Dictionary<string, string> filter = new Dictionary<string, string>();
            filter.Add("CardSystemId", Shared.ValueQuoted(CardSystemId));
            filter.Add("CustNum", Shared.ValueQuoted(CustNum));
            filter.Add("CustSeq", Shared.ValueQuoted(CustSeq.ToString()));
            using (DatabaseIntegration<CCICards> col = new DatabaseIntegration<CCICards>(filter))
            {
                col.AllRecords = await col.GetRecordsAsync(filter, "", 0, "CardNum ASC");
                for (int i = 0; i < col.AllRecords.Count; i++)
                {
                    listSource.Add(new LookupViewModel
                    {
                        field1 = col.AllRecords[i].CardNum,
                        field2 = col.AllRecords[i].CardType,
                        label1 = AppResources.sSSSCCICardNum + ":",
                        label2 = AppResources.sSSSCCICardType + ":"
                    });
                }
            }
            return listSource;
        }
    }
}
