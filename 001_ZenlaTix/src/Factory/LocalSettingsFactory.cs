/*
 * Returns the single local settings record: it removes duplicate rows, then falls back to the
 * shared settings or to built-in defaults when no usable row is read. Both public entry points go
 * through CreateRecord. The helper overload passes a NullLogger because LoggerFactory.Create
 * itself calls this overload, so building a real logger here would recurse.
 */
using ZenlaTix.Database;
using ZenlaTix.Interfaces;
using System;
using System.Collections.Generic;

namespace ZenlaTix.Factory
{
    public static class LocalSettingsFactory
    {
        public static LOCAL_Settings Create()
        {
            return CreateRecord(LocalCrudFactory<LOCAL_Settings>.Create());
        }

        public static LOCAL_Settings Create(IDatabaseHelper helper)
        {
            return CreateRecord(LocalCrudFactory<LOCAL_Settings>.Create(helper, new NullLogger()));
        }

        private static LOCAL_Settings CreateRecord(IDatabaseCrud<LOCAL_Settings> settingsCrud)
        {
            // All rows are read, sorted by gServer ascending.
            List<LOCAL_Settings> settingsRecords = settingsCrud.GetRecords(null, "", 0, "gServer ASC");

            if (settingsRecords?.Count > 1)
            {
                bool haveValidRecord = false;

                // The log write is not awaited, so cleanup runs alongside it.
                settingsCrud.Logger.WriteToLogAsync(bException: false, message: "Found more than 1 settings record. Cleaning up");
                // The first row with both gServer and gConfig set is kept. Every later row, and
                // every row missing either field, is deleted from the store but stays in this
                // in-memory list.
                foreach (LOCAL_Settings s in settingsRecords)
                {
                    if (s.gServer != null && s.gConfig != null && haveValidRecord == false)
                    {
                        haveValidRecord = true;
                        continue;
                    }

                    if ((s.gServer == null || s.gConfig == null) || haveValidRecord == true)
                    {
                        settingsCrud.DeleteRecord(s.RowPointer);
                    }
                    else
                    {
                        // this is the only record that has been/should be used...still, use first record above as priority
                        Shared.LocalSettings = s;
                    }
                }
            }

            LOCAL_Settings settingsRecord = null;
            // Find returns null when no row has both fields set, even though every such row was
            // just deleted.
            if (settingsRecords?.Count > 0)
            {
                // When cleanup ran, this takes the row that survived it.
                settingsRecord = settingsRecords.Count > 1 ? settingsRecords.Find(r => r.gServer != null && r.gConfig != null) : settingsRecords[0];
            }

            if (settingsRecord == null)
            {
                // Settings already held in Shared are preferred over building defaults.
                if (Shared.LocalSettings != null)
                {
                    settingsRecord = Shared.LocalSettings;
                }
                else
                {
                    // Defaults are built with a new GUID row pointer and are not saved here.
                    settingsRecord = new LOCAL_Settings();
                    settingsRecord.RowPointer = Guid.NewGuid().ToString();

                    settingsRecord.gPromptOnAdd = true;
                    settingsRecord.gPromptOnUpdate = false;
                    settingsRecord.gDaysToSyncHistory = 30;
                    settingsRecord.gCustomerFilterInt = (int)Shared.ListFilters.No;
                    settingsRecord.gUnitFilterInt = (int)Shared.ListFilters.All;
                    settingsRecord.gItemFilterInt = (int)Shared.ListFilters.No;
                    settingsRecord.gAllowImages = true;
                    settingsRecord.gAllowAttachments = true;
                    settingsRecord.gIncludeImages = true;
                    settingsRecord.gHandleAttachmentsInt = (int)Shared.HandleAttachments.DoNotAttach;
                }
            }

            return settingsRecord;
        }
    }
}
