/*
 * Reads JSON from the API into local record objects, turns flag text into bool values, and routes
 * server-side custom properties onto fixed local slot properties. CanConvert claims bool,
 * LocalCustomRecords arrays, SLMobileDeviceFields, and any direct BaseData subclass whose
 * lower-cased type name is in the CustomFields cache. That cache is loaded from the stored
 * SLMobileDeviceFields rows on first use. ReadJson walks the tokens by hand and sets each value
 * either on the property of the same name or on the property named by a stored mapping row's
 * LocalProperty. Each SLMobileDeviceFields object read goes to ProcessSLMobileDeviceFields, which
 * removes, assigns or keeps a mapping and keeps the stored rows and CustomFields in step, so later
 * reads resolve new slots.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZenlaTix
{
    /// <summary>
    /// The instance keeps state across calls: the CustomFields cache and the customArray of
    /// LocalCustomRecords. Both stay until Dispose.
    /// </summary>
    public class CustomJsonConvertor : JsonConverter, IDisposable
    {
        /// <summary>
        /// Collects each finished LocalCustomRecords element. It is created at an element's
        /// StartObject and turned into the returned array at EndArray. While it is null, an
        /// EndArray returns null instead of an array.
        /// </summary>
        List<LocalCustomRecords> customArray;

        /// <summary>
        /// Maps a lower-cased IDO name to the server property names that have mapping rows for it,
        /// and CanConvert uses it to decide which BaseData types this converter reads. It stays
        /// null until CanConvert first needs it. AddCustomField and RemoveCustomField keep it in
        /// step with mapping changes.
        /// </summary>
        Dictionary<string, List<string>> CustomFields;
        /// <summary>
        /// When true, Double and Decimal values are parsed with the invariant culture, so '.' is
        /// always the decimal separator. When false, the device's current culture is used.
        /// </summary>
        private readonly bool bUseInvariant;
        private readonly Interfaces.IVersionSupport versionSupport;

        public CustomJsonConvertor(Interfaces.IVersionSupport versionSupport) : base()
        {
            this.versionSupport = versionSupport;
            // The flag comes from one version-range check through versionSupport, which therefore
            // must not be null. The result is fixed for the life of this instance and never
            // rechecked.
            bUseInvariant = versionSupport.IsSyteLineMinimumSupported(2024, 7, 0, 0, 9999, 9, 9, 9);
        }

        /// <summary>
        /// The three fixed types are answered first, so they never touch the database; only other
        /// types trigger loading the CustomFields cache. Example: a class WorkOrder deriving
        /// directly from BaseData gives the key "workorder". It is claimed only if some mapping row
        /// has IDO "WorkOrder" in any letter case.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            if (objectType == typeof(bool) || objectType == typeof(LocalCustomRecords[]) || objectType == typeof(SLMobileDeviceFields))
                return true;

            if (CustomFields == null)
                InitializeCustomFields();

            TypeInfo typeInfo = objectType.GetTypeInfo();
            // Only the immediate base type is compared, so a class two levels below BaseData is
            // not claimed even when it has mapping rows.
            if (typeInfo != null && typeInfo.BaseType != null && typeInfo.BaseType == typeof(BaseData))
            {
                if (CustomFields.ContainsKey(GetKey(typeInfo.Name)))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
        
        /// <summary>
        /// Read string value from API and convert to bool in responses where API provides bool as string
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // For bool, the reader already sits on the value token, so reader.Value is read
            // without advancing. The text is lower-cased and trimmed before matching, so " Yes"
            // gives true and "N" gives false.
            if (objectType == typeof(bool))
            {
                switch (reader.Value.ToString().ToLower().Trim())
                {
                    case "true":
                    case "yes":
                    case "1":
                    case "y":
                        return true;
                    case "false":
                    case "no":
                    case "0":
                    case "n":
                        return false;
                    default:
                        // Any other text, such as "maybe", is handed back unchanged as the raw
                        // token value rather than as a bool.
                        return reader.Value;
                }
            }

            // An array is read element by element as LocalCustomRecords. The finished elements
            // gather in customArray, and the loop returns them at EndArray.
            if (objectType == typeof(LocalCustomRecords[]))
            {
                objectType = typeof(LocalCustomRecords);
            }

            // The record type needs a public parameterless constructor, since
            // Activator.CreateInstance builds it without arguments.
            Object rec = Activator.CreateInstance(objectType);
            SLMobileDeviceFields CustomField = null;
            PropertyInfo currentProperty = null;
            String propName = "";
            // ido is the name used to find mapping rows. It starts as the type name, and for
            // LocalCustomRecords it is replaced by the element's own IDO value once that value is
            // read.
            String ido = objectType.Name;

            // The property list is taken once and reused for every name lookup in the loop.
            // Matching against it is case-sensitive.
            var props = objectType.GetRuntimeProperties().ToList();

            // The loop advances the reader itself. For a single object, Json.NET calls in with the
            // reader on StartObject, so the first Read lands on a property name. For an array the
            // reader starts on StartArray, so each element begins with a StartObject token here.
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.StartObject)
                {
                    if (objectType == typeof(LocalCustomRecords) && customArray == null)
                        customArray = new List<LocalCustomRecords>();

                    // Resetting ido at each element start keeps one element's IDO value from
                    // steering the next element's lookups.
                    ido = objectType.Name;
                }
                else if (reader.TokenType == JsonToken.EndObject)
                {
                    // A mapping row is applied as soon as its object closes and before it is
                    // returned. The stored mapping therefore already reflects it when later values
                    // are looked up.
                    if (objectType == typeof(SLMobileDeviceFields))
                    {
                        ProcessSLMobileDeviceFields((SLMobileDeviceFields)rec);
                        props.Clear();
                        return rec;
                    }

                    // The sync status text is updated once for every completed object, naming the
                    // type being read.
                    Shared.CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sDeserializing, objectType.Name); //I18N

                    // Array elements are kept and a fresh instance is started for the next
                    // element, so the loop continues until EndArray.
                    if (objectType == typeof(LocalCustomRecords))
                    {
                        customArray.Add((LocalCustomRecords)rec);
                        rec = Activator.CreateInstance(objectType);
                    }
                    else
                    {
                        // Any other type returns at its first EndObject, so an object read this
                        // way is expected to be flat.
                        props.Clear();
                        return rec;
                    }
                }
                else if (reader.TokenType == JsonToken.EndArray)
                {
                    // customArray is only non-null once an element has started, so an EndArray
                    // reached before any element returns null.
                    if (customArray != null)
                    {
                        props.Clear();
                        return customArray.ToArray();
                    }
                    props.Clear();
                    return null;
                }
                else if (reader.TokenType == JsonToken.PropertyName)
                {
                    // The match is case-sensitive. When no property has this exact name,
                    // currentProperty stays null and the value step falls back to a mapping
                    // lookup.
                    propName = reader.Value.ToString();
                    currentProperty = props.FirstOrDefault(p => p.Name == propName);
                }
                else
                {
                    // The element's IDO value only affects properties read after it, so custom
                    // properties that come before IDO are looked up under the type name.
                    if (objectType == typeof(LocalCustomRecords) && propName == "IDO" && reader.Value != null)
                    {
                        ido = reader.Value.ToString();
                    }

                    // Unmatched names are resolved through the stored mapping: a row with this IDO
                    // and Property gives the LocalProperty to fill. Example: ido "Item" and name
                    // "Color", with a row whose LocalProperty is "CustomString1", puts the value
                    // into CustomString1.
                    if (currentProperty == null)
                    {
                        // A database query runs for every value whose name has no direct property,
                        // so a record with many custom fields causes as many lookups.
                        using (REST.DatabaseIntegration<SLMobileDeviceFields> DB = new REST.DatabaseIntegration<SLMobileDeviceFields>(true))
                        {
                            CustomField = DB.GetRecord(new Dictionary<string, string> { { "IDO", Shared.ValueQuoted(ido) }, { "Property", Shared.ValueQuoted(propName) } });
                        }

                        // Values with no mapping row are skipped, and the record keeps its default
                        // for them.
                        if (CustomField == null)
                            continue;

                        currentProperty = props.FirstOrDefault(p => p.Name == CustomField.LocalProperty);
                    }
                    // A mapping whose LocalProperty is not a property of this type is skipped as
                    // well.
                    if (currentProperty == null)
                        continue;

                    // A JSON null is passed to SetValue as it is, without any conversion.
                    if (reader.Value == null)
                    {
                        currentProperty.SetValue(rec, reader.Value);
                    }
                    else if (currentProperty.PropertyType == typeof(bool))                        
                    {
                        // Only the eight recognised words set the property. Any other text leaves
                        // it at its current value without an error.
                        switch ((reader.Value == null ? "" : reader.Value.ToString()).ToLower().Trim())
                        {
                            case "true":
                            case "yes":
                            case "1":
                            case "y":
                                currentProperty.SetValue(rec, Convert.ChangeType(Convert.ToBoolean(true), currentProperty.PropertyType));
                                break;
                            case "false":
                            case "no":
                            case "0":
                            case "n":
                                currentProperty.SetValue(rec, Convert.ChangeType(Convert.ToBoolean(false), currentProperty.PropertyType));
                                break;
                        }                        
                    }                 
                    else if (currentProperty.PropertyType == typeof(DateTime) || currentProperty.PropertyType == typeof(DateTime?))
                    {
                        // Dates must match one fixed pattern: four-digit year, month, day, then
                        // 24-hour time with milliseconds, read in the invariant culture. Any other
                        // shape makes ParseExact throw FormatException, which propagates out of
                        // ReadJson.
                        currentProperty.SetValue(rec, DateTime.ParseExact((reader.Value == null ? "" : reader.Value.ToString()), "yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else if (currentProperty.PropertyType == typeof(byte[]))
                    {
                        // Binary values arrive as base64 text and are decoded to bytes. Text that
                        // is not valid base64 throws FormatException.
                        currentProperty.SetValue(rec, Convert.ChangeType(Convert.FromBase64String(reader.Value.ToString()), currentProperty.PropertyType));
                    }
                    else  if(currentProperty.PropertyType == typeof(Double) || currentProperty.PropertyType == typeof(Double?))
                    {
                        // Double values follow the same culture choice as decimals. Int32 values
                        // are parsed with the device's current culture.
                        currentProperty.SetValue(rec, bUseInvariant ? Double.Parse(reader.Value.ToString(), System.Globalization.NumberFormatInfo.InvariantInfo) : Double.Parse(reader.Value.ToString()));
                    }
                    else if (currentProperty.PropertyType == typeof(Decimal) || currentProperty.PropertyType == typeof(Decimal?))
                    {
                        // The culture choice matters for text such as "1.5". Invariant parsing
                        // gives 1.5. Under a culture whose decimal separator is a comma and whose
                        // group separator is a dot, the current-culture parse reads the dot as a
                        // group separator and gives 15.
                        if (bUseInvariant)
                        {
                            currentProperty.SetValue(rec, Decimal.Parse(reader.Value.ToString(), System.Globalization.NumberFormatInfo.InvariantInfo));
                        }
                        else
                        {
                            currentProperty.SetValue(rec, Decimal.Parse(reader.Value.ToString()));
                        }
                    }
                    else if (currentProperty.PropertyType == typeof(Int32) || currentProperty.PropertyType == typeof(Int32?))
                    {
                        // Integer text outside the Int32 range throws OverflowException, and text
                        // with a fraction throws FormatException.
                        currentProperty.SetValue(rec, Int32.Parse(reader.Value.ToString()));
                    }
                    else
                    {
                        // All remaining property types go through Convert.ChangeType. For example,
                        // an integer token, which Json.NET reads as Int64, becomes its text when
                        // the property is a String.
                        currentProperty.SetValue(rec, Convert.ChangeType(reader.Value, currentProperty.PropertyType));
                    }
                }
            }

            // This point is reached only when the reader runs out of tokens before an end token.
            // The new serializer carries none of the caller's settings or converters.
            JsonSerializer serial = new JsonSerializer();
            return serial.Deserialize(reader, objectType);
        }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
        }

        /// <summary>
        /// Store SLMobileDeviceFields from API response and securely determine the mapping used for it. SLMobileDeviceFields can't be trusted as has been proven in Case# 20622464
        /// </summary>
        /// <param name="rec">Input record causing all the trouble</param>
        public void ProcessSLMobileDeviceFields(SLMobileDeviceFields rec)
        {
            // Every failure inside is logged and swallowed, so ReadJson still returns the mapping
            // record even when updating the mapping failed.
            try
            {
                if (rec == null)
                    return;

                Shared.WriteToLog(false, "DataSync", "Processing Custom Field record.", true, null, null);
                using (REST.DatabaseIntegration<SLMobileDeviceFields> DB = new REST.DatabaseIntegration<SLMobileDeviceFields>(true))
                {
                    // dictSLMob is keyed by GetKey of IDO and a property name. It holds each
                    // stored row under its LocalProperty when set, and under its Property when
                    // that key is still free. A slot already used and a server property already
                    // mapped both count as taken in the slot search below.
                    Dictionary<String, SLMobileDeviceFields> dictSLMob = new Dictionary<string, SLMobileDeviceFields>();

                    //Get existing data about this IDO as a native fields cache.
                    //Native field=Property; in cache, LocalProperty = Property
                    foreach (SLMobileDeviceFields sldf in DB.GetRecords(new Dictionary<string, string> { { "IDO", Shared.ValueQuoted(rec.IDO) } }))
                    {
                        //Local to complex fields mapping.
                        if (sldf.LocalProperty != null)
                        {
                            // Adding a LocalProperty key that is already present throws
                            // ArgumentException, which ends the whole update through the catch
                            // below.
                            dictSLMob.Add(GetKey(sldf.IDO, sldf.LocalProperty), sldf);
                        }

                        //Complex-to-local mapping. Local mapping has higher priority
                        if (!dictSLMob.ContainsKey(GetKey(sldf.IDO, sldf.Property)))
                        {
                            dictSLMob.Add(GetKey(sldf.IDO, sldf.Property), sldf);
                        }
                    }


                    //Adjust, add, change mapping received from API to local
                    if (rec.ToRemove)
                    {
                        // The property is taken out of the CustomFields cache first, so CanConvert
                        // no longer counts it for this IDO.
                        RemoveCustomField(GetKey(rec.IDO), rec.Property);

                        SLMobileDeviceFields sldf_rem = null;
                        // The row is sought first by IDO and Property and then by RowPointer.
                        // Whichever row is found has its keys removed from dictSLMob.
                        if (dictSLMob.ContainsKey(GetKey(rec.IDO, rec.Property)))
                        {
                            sldf_rem = dictSLMob[GetKey(rec.IDO, rec.Property)];
                            dictSLMob.Remove(GetKey(rec.IDO, rec.Property));
                        }

                        //For newly created custom tables IDO name on the device will be altered (like CustomQADevs-> Custom_QADevs)
                        if (sldf_rem == null)
                            sldf_rem = dictSLMob.Values.FirstOrDefault(x => x.RowPointer == rec.RowPointer);

                        // Only rows that map a server property to a different local slot have that
                        // slot cleared through ClearCustomField. A row mapping a property to
                        // itself leaves the column alone.
                        if (sldf_rem != null)
                        {
                            if (sldf_rem.LocalProperty != sldf_rem.Property)
                            {
                                //This is a "new" custom field; something that did not exist in the base database. Remove IDO_ prefix, to simplify bookkeeping
                                DB.ClearCustomField(sldf_rem.LocalProperty, sldf_rem.IDO);
                            }

                            dictSLMob.Remove(GetKey(sldf_rem.IDO, sldf_rem.LocalProperty));
                        }

                        // The stored row is deleted by the incoming RowPointer, whether or not a
                        // matching row was found above.
                        DB.DeleteRecord(rec.RowPointer);
                    }
                    else if (rec.ToInsert || !dictSLMob.ContainsKey(GetKey(rec.IDO, rec.Property)) || dictSLMob[GetKey(rec.IDO, rec.Property)].LocalProperty == null)
                    {
                        //New LocalProperty mapping for IDO.Property
                        AddCustomField(GetKey(rec.IDO), rec.Property);

                        // This branch assigns a new slot when the API marks the row for insert,
                        // when no row is known for the property, or when the known row has no
                        // LocalProperty. sLocalProperty stays empty when no slot can be found, and
                        // the row is then not saved.
                        String sLocalProperty = "";

                        //Take the latest greatest model and check whether an exact match ignoring the case is in place. Theoretically, it should be in the base object and API wouldn't
                        //send this mapping, but let's keep all ways covered
                        var propTable = System.Type.GetType(String.Format("ZenlaTix.{0}", rec.IDO))?.GetRuntimeProperties().ToArray().FirstOrDefault(x => x.Name.ToLower() == rec.Property.ToLower());

                        Shared.WriteToLog(false, "DatabaseIntegration.Setup", String.Join(" ", "Adding new custom record for", rec.IDO, rec.Property), false, null, null);

                        // A match needs a class named ZenlaTix plus the IDO with exactly that
                        // spelling, since Type.GetType compares type names case-sensitively. The
                        // property name is compared ignoring case, and the class's own spelling of
                        // it is then used.
                        if (propTable != null)
                        {
                            //Exact match case. API would not have sent this mapping.
                            sLocalProperty = propTable.Name;
                            rec.BaseOverride = true;
                            Shared.WriteToLog(false, "ProcessSLMobileDeviceFields", String.Format("Property {0} exists in base. Mapping to itself.", sLocalProperty), true, null, null);
                        }
                        else if (rec.DataType != null && rec.DataType.ToLower().StartsWith("decimal"))
                        {
                            //Case 20622464 : Namely, DataType: DECIMAL(13,2), LocalProperty: CustomFloat1, hence:
                            //Not a big change made to the algorithm, but because Custom Float did not exist earlier, fould not find a free mapping to a Double property and threw.
                            //Adding more checks to find a place for the decimal in case they target custom fields directly.
                            if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal1")))
                                sLocalProperty = "CustomDecimal1";
                            else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal2")))
                                sLocalProperty = "CustomDecimal2";
                            else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal3")))
                                sLocalProperty = "CustomDecimal3";
                            else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal4")))
                                sLocalProperty = "CustomDecimal4";
                            else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal5")))
                                sLocalProperty = "CustomDecimal5";
                            else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal6")))
                                sLocalProperty = "CustomDecimal6";
                            else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal7")))
                                sLocalProperty = "CustomDecimal7";
                            else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal8")))
                                sLocalProperty = "CustomDecimal8";
                            else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal9")))
                                sLocalProperty = "CustomDecimal9";
                            else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDecimal10")))
                                sLocalProperty = "CustomDecimal10";
                            else
                            {
                                // When all ten decimal slots are taken, the limit is logged as an
                                // error, sLocalProperty stays empty and the row is not stored.
                                Shared.WriteToLog(true, "ProcessSLMobileDeviceFields", String.Format("{0}.{1} exceeded supported decimal columns limit of 10.", rec.IDO, rec.Property), true, null, null);
                            }
                        }
                        else
                        {
                            // Integer types are matched by exact lower-cased text, so only "long
                            // integer" and "short integer" go to CustomInt slots. Any other
                            // spelling falls to the later branches and, if none match, to the
                            // string slots.
                            if (rec.DataType != null && (rec.DataType.ToLower() == "long integer" || rec.DataType.ToLower() == "short integer"))
                            {
                                // Slots are tried in numeric order and the first absent key wins.
                                // With CustomInt1 and CustomInt2 taken for this IDO, CustomInt3 is
                                // chosen, and a gap left by a removal is reused before higher
                                // numbers.
                                if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt1")))
                                    sLocalProperty = "CustomInt1";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt2")))
                                    sLocalProperty = "CustomInt2";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt3")))
                                    sLocalProperty = "CustomInt3";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt4")))
                                    sLocalProperty = "CustomInt4";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt5")))
                                    sLocalProperty = "CustomInt5";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt6")))
                                    sLocalProperty = "CustomInt6";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt7")))
                                    sLocalProperty = "CustomInt7";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt8")))
                                    sLocalProperty = "CustomInt8";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt9")))
                                    sLocalProperty = "CustomInt9";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomInt10")))
                                    sLocalProperty = "CustomInt10";
                                else
                                {
                                    // After ten integer slots are used, the row is logged and left
                                    // unsaved.
                                    Shared.WriteToLog(true, "ProcessSLMobileDeviceFields", String.Format("{0}.{1} exceeded supported integer columns limit of 10.", rec.IDO, rec.Property), true, null, null);
                                }
                            }
                            else if (rec.DataType != null && (rec.DataType.ToLower() == "byte" || rec.DataType.ToLower() == "tinyint"))
                            {
                                // "byte" and "tinyint" are placed in the CustomBool slots, up to
                                // ten per IDO.
                                if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool1")))
                                    sLocalProperty = "CustomBool1";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool2")))
                                    sLocalProperty = "CustomBool2";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool3")))
                                    sLocalProperty = "CustomBool3";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool4")))
                                    sLocalProperty = "CustomBool4";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool5")))
                                    sLocalProperty = "CustomBool5";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool6")))
                                    sLocalProperty = "CustomBool6";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool7")))
                                    sLocalProperty = "CustomBool7";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool8")))
                                    sLocalProperty = "CustomBool8";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool9")))
                                    sLocalProperty = "CustomBool9";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomBool10")))
                                    sLocalProperty = "CustomBool10";
                                else
                                {
                                    // As with the other pools, a full boolean pool leaves the row
                                    // without a slot.
                                    Shared.WriteToLog(true, "ProcessSLMobileDeviceFields", String.Format("{0}.{1} exceeded supported boolean columns limit of 10.", rec.IDO, rec.Property), true, null, null);
                                }
                            }
                            else if (rec.DataType != null && (rec.DataType.ToLower() == "date" || rec.DataType.ToLower() == "datetime"))
                            {
                                // Both "date" and "datetime" share the ten CustomDate slots.
                                if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate1")))
                                    sLocalProperty = "CustomDate1";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate2")))
                                    sLocalProperty = "CustomDate2";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate3")))
                                    sLocalProperty = "CustomDate3";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate4")))
                                    sLocalProperty = "CustomDate4";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate5")))
                                    sLocalProperty = "CustomDate5";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate6")))
                                    sLocalProperty = "CustomDate6";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate7")))
                                    sLocalProperty = "CustomDate7";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate8")))
                                    sLocalProperty = "CustomDate8";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate9")))
                                    sLocalProperty = "CustomDate9";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomDate10")))
                                    sLocalProperty = "CustomDate10";
                                else
                                {
                                    // A full date pool is logged and the row is left unsaved.
                                    Shared.WriteToLog(true, "ProcessSLMobileDeviceFields", String.Format("{0}.{1} exceeded supported date columns limit of 10.", rec.IDO, rec.Property), true, null, null);
                                }
                            }
                            else if (rec.DataType != null && rec.DataType.ToLower().StartsWith("binary"))
                            {
                                // StartsWith lets sized types such as "binary(16)" match as well
                                // as plain "binary". These use the ten CustomImage slots.
                                if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage1")))
                                    sLocalProperty = "CustomImage1";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage2")))
                                    sLocalProperty = "CustomImage2";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage3")))
                                    sLocalProperty = "CustomImage3";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage4")))
                                    sLocalProperty = "CustomImage4";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage5")))
                                    sLocalProperty = "CustomImage5";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage6")))
                                    sLocalProperty = "CustomImage6";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage7")))
                                    sLocalProperty = "CustomImage7";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage8")))
                                    sLocalProperty = "CustomImage8";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage9")))
                                    sLocalProperty = "CustomImage9";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomImage10")))
                                    sLocalProperty = "CustomImage10";
                                else
                                {
                                    // A full image pool is logged and the row is left unsaved.
                                    Shared.WriteToLog(true, "ProcessSLMobileDeviceFields", String.Format("{0}.{1} exceeded supported image columns limit of 10.", rec.IDO, rec.Property), true, null, null);
                                }
                            }
                            else //default last variant
                            {
                                // Everything else, including a row with no DataType, lands in the
                                // twenty CustomString slots, the largest pool.
                                if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString1")))
                                    sLocalProperty = "CustomString1";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString2")))
                                    sLocalProperty = "CustomString2";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString3")))
                                    sLocalProperty = "CustomString3";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString4")))
                                    sLocalProperty = "CustomString4";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString5")))
                                    sLocalProperty = "CustomString5";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString6")))
                                    sLocalProperty = "CustomString6";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString7")))
                                    sLocalProperty = "CustomString7";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString8")))
                                    sLocalProperty = "CustomString8";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString9")))
                                    sLocalProperty = "CustomString9";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString10")))
                                    sLocalProperty = "CustomString10";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString11")))
                                    sLocalProperty = "CustomString11";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString12")))
                                    sLocalProperty = "CustomString12";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString13")))
                                    sLocalProperty = "CustomString13";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString14")))
                                    sLocalProperty = "CustomString14";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString15")))
                                    sLocalProperty = "CustomString15";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString16")))
                                    sLocalProperty = "CustomString16";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString17")))
                                    sLocalProperty = "CustomString17";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString18")))
                                    sLocalProperty = "CustomString18";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString19")))
                                    sLocalProperty = "CustomString19";
                                else if (!dictSLMob.ContainsKey(GetKey(rec.IDO, "CustomString20")))
                                    sLocalProperty = "CustomString20";
                                else
                                {
                                    // Beyond twenty string slots, the row is logged and left
                                    // unsaved.
                                    Shared.WriteToLog(true, "ProcessSLMobileDeviceFields", String.Format("{0}.{1} exceeded supported string columns limit of 20.", rec.IDO, rec.Property), true, null, null);
                                }
                            }
                        }

                        // A row is only stored once it has a slot. A row that hit a limit stays
                        // unknown and is treated as new again when next received.
                        if (sLocalProperty != "")
                        {
                            rec.LocalProperty = sLocalProperty;
                            if (!dictSLMob.ContainsKey(GetKey(rec.IDO, rec.Property)))
                                dictSLMob.Add(GetKey(rec.IDO, rec.Property), rec);
                            if (!dictSLMob.ContainsKey(GetKey(rec.IDO, rec.LocalProperty)))
                                dictSLMob.Add(GetKey(rec.IDO, rec.LocalProperty), rec);
                            // Saving the row with its new LocalProperty lets ReadJson's lookup by
                            // IDO and Property route later values into the chosen slot.
                            DB.Save(rec, rec, true, true);
                        };
                    }
                    else
                    {
                        //Defined mapping 
                        if (dictSLMob.ContainsKey(GetKey(rec.IDO, rec.Property)))
                        {
                            SLMobileDeviceFields row = dictSLMob[GetKey(rec.IDO, rec.Property)];
                            // The stored slot replaces whatever LocalProperty the API sent, so an
                            // existing assignment on the device is kept across syncs.
                            rec.LocalProperty = row.LocalProperty;
                        }
                        DB.Save(rec, rec, true, true);
                    }

                    dictSLMob = null;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Shared.WriteToLog(true, "ProcessSLMobileDeviceFields", ex.Message, true, null, null);
            }
        }

        /// <summary>
        /// Initialize dictionary of custom properties mapping
        /// </summary>
        private void InitializeCustomFields()
        {
            // The cache is rebuilt from scratch from every stored mapping row, with no filter.
            CustomFields = new Dictionary<string, List<string>>();
            using (REST.DatabaseIntegration<SLMobileDeviceFields> DB = new REST.DatabaseIntegration<SLMobileDeviceFields>(true))
            {
                foreach (SLMobileDeviceFields sldf in DB.GetRecords())
                {
                    // Keys are lower-cased IDO names, matching the key CanConvert builds from a
                    // type name. Duplicate rows add the same property twice.
                    AddCustomField(GetKey(sldf.IDO), sldf.Property);
                }
            }
        }
   
        /// <summary>
        /// As we know the way IDOs are defined in the data mob, we can have a dictionary of ido, property addedprevented from attempting to re-read json
        /// at runtime.
        /// Store the native IDO, property name to the dictionary of custom fields which is used to later determine if a property belongs to a custom field
        /// </summary>
        /// <param name="key">Native IDO</param>
        /// <param name="property">Property name</param>
        private void AddCustomField(String key, String property)
        {
            // Properties are appended without a duplicate check, so a list can hold the same name
            // more than once.
            if( !CustomFields.ContainsKey(key))
            {
                List<String> props = new List<String>() { property};
                CustomFields.Add(key, props);
            }
            else
            {
                CustomFields[key].Add(property);
            }
        }

        /// <summary>
        /// List.Remove drops only the first occurrence of the name. Once a list is empty its key
        /// goes too, and CanConvert then stops claiming that type.
        /// </summary>
        private void RemoveCustomField(String key, String property)
        {
            if (CustomFields.ContainsKey(key))
            {
                if (CustomFields[key].Contains(property))
                {
                    CustomFields[key].Remove(property);
                }

                if (CustomFields[key].Count == 0)
                    CustomFields.Remove(key);
            }
        }

        /// <summary>
        /// Generate mapping cache key
        /// </summary>
        /// <param name="ido">IDO</param>
        /// <param name="property">Property name</param>
        /// <returns></returns>
        private String GetKey(String ido, String property = null)
        {
            // A null IDO gives an empty key. Otherwise the parts are lower-cased and joined with
            // an underscore: GetKey("Item", "Color") is "item_color", and GetKey("Item") alone is
            // "item".
            if (ido == null)
                return "";

            if (property == null)
                return ido.ToLower();

            String strKey = String.Join("_", ido.ToLower(), property.ToLower());
            return strKey;
        }

        /// <summary>
        /// Only the cached collections are dropped. A later CanConvert call on the same instance
        /// rebuilds CustomFields from the database.
        /// </summary>
        public void Dispose()
        {
            CustomFields = null;
            customArray = null;
        }
    }
}
