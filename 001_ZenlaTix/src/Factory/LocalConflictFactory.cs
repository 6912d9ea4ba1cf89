/*
 * Builds one LOCAL_Conflicts row describing a problem found while uploading a local record. The
 * row holds either a whole-record message or a single column whose local and host values differ.
 * The table (IDO) name picks a readable Reference caption and a ReferenceID built from the
 * uploaded key fields; tables not listed fall back to the device IDO metadata. The property info
 * decides the rest: without it the row is a record-level message in column A, and with it the row
 * carries the column, a display name and the paired local and host values, reformatted for the
 * current culture when the property is a date.
 */
using ZenlaTix.REST;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace ZenlaTix.Factory
{
    public static class LocalConflictFactory
    {
        /// <summary>
        /// uploadValues must hold a RowPointer entry and every key field the matching branch reads,
        /// because a missing key makes the dictionary indexer throw. customFieldMap must be
        /// non-null whenever propInfo is given.
        /// </summary>
        public static LOCAL_Conflicts Create(string _IDO, Dictionary<string, IDOProperties> uploadValues, PropertyInfo propInfo, string hostValue, string message, string itemID, Dictionary<string, string> customFieldMap, string customHeaderField, string headerRowPointer, bool informational = false, string altReference = null)
        {
            LOCAL_Conflicts record = new LOCAL_Conflicts();

            record.TableName = _IDO;

            // RefType picks the caption for schedule rows: S gives an SRO appointment keyed by
            // RefNum, N gives an incident appointment keyed by RefNum, and anything else gives a
            // plain appointment keyed by its Description.
            if (_IDO == Shared.sFSSchedules)
            {
                if (uploadValues["RefType"].Value == "S")
                {
                    record.Reference = string.Join(" ", new string[] { AppResources.sSRO, AppResources.sAppointment });
                    record.ReferenceID = uploadValues["RefNum"].Value;
                }
                else if (uploadValues["RefType"].Value == "N")
                {
                    record.Reference = string.Join(" ", new string[] { AppResources.sIncident, AppResources.sAppointment });
                    record.ReferenceID = uploadValues["RefNum"].Value;
                }
                else
                {
                    record.Reference = string.Join(" ", new string[] { AppResources.sAppointment });
                    record.ReferenceID = uploadValues["Description"].Value;
                }

                // Only the schedule branch turns a null ReferenceID into an empty string.
                if (record.ReferenceID == null)
                    record.ReferenceID = "";
            }
            else if (_IDO == Shared.sFSSROs)
            {
                record.Reference = AppResources.sSRO;
                record.ReferenceID = uploadValues["SroNum"].Value;
            }
            else if (_IDO == Shared.sFSSROLines)
            {
                record.Reference = AppResources.sLine;
                // Key parts are joined with single spaces, so SroNum 1001 and SroLine 2 give "1001
                // 2". A null part adds nothing, but its separator stays.
                record.ReferenceID = uploadValues["SroNum"].Value + " " +
                    uploadValues["SroLine"].Value;
            }
            else if (_IDO == Shared.sFSSROOpers)
            {
                record.Reference = AppResources.sOperation;
                record.ReferenceID = uploadValues["SroNum"].Value + " " +
                    uploadValues["SroLine"].Value + " " +
                    uploadValues["SroOper"].Value;
            }
            else if (_IDO == Shared.sFSSROReasons)
            {
                // Reasons, labors, miscs and materials share the three-part SRO key and each adds
                // its own last field, such as Reason, WorkCode, MiscCode or Item.
                record.Reference = AppResources.sSSSFSReasonsResolutions;
                record.ReferenceID = uploadValues["SroNum"].Value + " " +
                    uploadValues["SroLine"].Value + " " +
                    uploadValues["SroOper"].Value + " " +
                    uploadValues["Reason"].Value;
            }
            else if (_IDO == Shared.sFSSROLabors)
            {
                record.Reference = AppResources.sLabor;
                record.ReferenceID = uploadValues["SroNum"].Value + " " +
                    uploadValues["SroLine"].Value + " " +
                    uploadValues["SroOper"].Value + " " +
                    uploadValues["WorkCode"].Value;
            }
            else if (_IDO == Shared.sFSSROMiscs)
            {
                record.Reference = AppResources.sMiscellaneous;
                record.ReferenceID = uploadValues["SroNum"].Value + " " +
                    uploadValues["SroLine"].Value + " " +
                    uploadValues["SroOper"].Value + " " +
                    uploadValues["MiscCode"].Value;
            }
            else if (_IDO == Shared.sFSSROMatls)
            {
                record.Reference = AppResources.sMaterial;
                record.ReferenceID = uploadValues["SroNum"].Value + " " +
                    uploadValues["SroLine"].Value + " " +
                    uploadValues["SroOper"].Value + " " +
                    uploadValues["Item"].Value;
            }
            else if (_IDO == Shared.sFSIncidents)
            {
                record.Reference = AppResources.sIncident;
                record.ReferenceID = uploadValues["IncNum"].Value;
            }
            else if (_IDO == Shared.sFSIncReasons)
            {
                record.Reference = AppResources.sSSSFSReasonsResolutions;
                record.ReferenceID = uploadValues["IncNum"].Value + " " +
                    uploadValues["Reason"].Value;
            }
            else if (_IDO == Shared.sFSPartners)
            {
                record.Reference = AppResources.sSSSFSPartner;
                record.ReferenceID = uploadValues["PartnerId"].Value;
            }
            else if (_IDO == Shared.sFSPartnerLocs)
            {
                // Partner locations use PartnerId alone, so two locations of one partner get the
                // same ReferenceID.
                record.Reference = AppResources.fPartnerLoc;
                record.ReferenceID = uploadValues["PartnerId"].Value;
            }
            else if (_IDO == Shared.sFSUnits)
            {
                record.Reference = AppResources.sUnit;
                record.ReferenceID = uploadValues["SerNum"].Value;
            }
            else if (_IDO == Shared.sSLObjectNotes)
            {
                record.Reference = AppResources.sNote;
                record.ReferenceID = uploadValues["DerDesc"].Value;
            }
            else if (_IDO == Shared.sFSSROInspects)
            {
                record.Reference = AppResources.sSSSFSInspection;
                record.ReferenceID = uploadValues["InspectTask"].Value;
            }
            else if (_IDO == Shared.sCCITrans)
            {
                record.Reference = AppResources.sAuthorization;
                record.ReferenceID = uploadValues["RefNum"].Value;
            }
            else if (_IDO == Shared.sFSSignatures)
            {
                record.Reference = AppResources.sSignature;
                record.ReferenceID = uploadValues["RefNum"].Value;
            }
            else
            {
                // Any other IDO takes its caption from the device IDO metadata, and the using
                // block disposes the integration after this single read.
                using (DatabaseIntegration<SLMobileDeviceIDOs> db = new DatabaseIntegration<SLMobileDeviceIDOs>())
                {
                    SLMobileDeviceIDOs metaData = db.GetRecord(new Dictionary<string, string> { { "IdoName", Shared.ValueQuoted(_IDO) } });
                    if (metaData != null)
                    {
                        record.Reference = metaData.DetailCaption;
                        // customHeaderField names the upload value used as the identifier. Without
                        // it, the ID is the literal Unknown.
                        if (customHeaderField != null)
                            record.ReferenceID = uploadValues[customHeaderField].Value;
                        else
                            record.ReferenceID = "Unknown";
                    }
                    else
                    {
                        // can't get caption
                        record.Reference = "Unknown";
                        record.ReferenceID = "";
                    }
                }
            }

            // Every occurrence of TBD is replaced, not just the leading one: "TBD 3" with
            // altReference "SRO42" becomes "SRO42 3". Nothing changes when altReference is null.
            if (record.ReferenceID != null && record.ReferenceID.StartsWith("TBD") && altReference != null)
            {
                record.ReferenceID = record.ReferenceID.Replace("TBD", altReference);
            }

            record._ItemId = itemID;
            // This is read for every table, so a missing RowPointer entry throws even after the
            // branches above succeeded.
            record.RefRowPointer = uploadValues["RowPointer"].Value;

            if (informational)
                record.IsInformational = true;

            // With no property, the row is a record-level message: column A marks it, and
            // informational messages get a localized prefix.
            if (propInfo == null)
            {
                record.ColumnName = "A";
                if (informational)
                {
                    record.Message = AppResources.sInformational + ": ";
                    record.Message += message;
                }
                else
                {
                    record.Message = message;
                }
                // A record-level row takes the header row pointer as its own RowPointer, so it
                // shares that key with the header. Without a header, one new GUID serves as both.
                if (headerRowPointer != null)
                {
                    record.RowPointer = headerRowPointer;
                    record.HeaderRowPointer = headerRowPointer;
                }
                else
                {
                    record.RowPointer = System.Guid.NewGuid().ToString();
                    record.HeaderRowPointer = record.RowPointer;
                }
            }
            else
            {
                // Column-level rows always get a new RowPointer. They link to the given header
                // row, or to themselves when none is given.
                record.RowPointer = System.Guid.NewGuid().ToString();

                if (headerRowPointer != null)
                    record.HeaderRowPointer = headerRowPointer;
                else
                    record.HeaderRowPointer = record.RowPointer;

                record.ColumnName = propInfo.Name;

                string formattedName = "";
                // customFieldMap turns a property name into the key used both to read uploadValues
                // and as FormattedName. Unmapped properties use their own name.
                if (customFieldMap.ContainsKey(propInfo.Name))
                {
                    formattedName = customFieldMap[propInfo.Name];
                }
                else
                {
                    formattedName = propInfo.Name;
                }

                record.FormattedName = formattedName;
                // Byte-array properties go to the image fields as the raw upload and host strings,
                // leaving LocalValue and HostValue unset.
                if (propInfo.PropertyType == typeof(byte[]))
                {
                    record.LocalImage = uploadValues[formattedName].Value;
                    record.HostImage = hostValue;
                }
                else if (propInfo.PropertyType == typeof(DateTime) || propInfo.PropertyType == typeof(DateTime?))
                {
                    DateTime? temp = null;
                    record.ColumnType = "DateTime";

                    // Both sides are parsed from the invariant form yyyyMMdd HH:mm:ss.fff. A value
                    // that is null or fails to parse leaves its display field unset instead of
                    // failing the whole conflict.
                    try
                    {
                        temp = DateTime.ParseExact(uploadValues[formattedName].Value, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    }
                    catch (Exception) { }

                    if (temp != null)
                    {
                        // The date is formatted with the current UI culture's short date pattern
                        // and long time pattern joined by a space, for example M/d/yyyy h:mm:ss tt
                        // under en-US.
                        record.LocalValue = ((DateTime)temp).ToString(string.Join(" ", new string[] { CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern }));
                    }

                    // The reset keeps a parsed local date from being written as the host value
                    // when the host string fails to parse.
                    temp = null;
                    try
                    {
                        temp = DateTime.ParseExact(hostValue, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    }
                    catch (Exception) { }

                    if (temp != null)
                    {
                        record.HostValue = ((DateTime)temp).ToString(string.Join(" ", new string[] { CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern }));
                    }
                }
                else
                {
                    // Other property types keep the local upload string and the host string
                    // unchanged.
                    record.LocalValue = uploadValues[formattedName].Value;
                    record.HostValue = hostValue;
                }
            }
            return record;
        }
    }
}
