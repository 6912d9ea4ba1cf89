/*
 * Keeps a list of service orders (FSSROs) and one order being edited for list and detail screens.
 * It loads the orders from a local store, groups them by open date for display, and saves the
 * edited order by comparing it with a copy taken when it was selected. The constructor only stores
 * dependencies. Initialize then loads lookup lists, custom-field and child-collection definitions,
 * optionally the records, and optionally the commands. Most commands save the current order before
 * opening a related screen or device action. New orders get temporary TBD numbers, and RemapKeys
 * moves stored references over once the server gives a number.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using ZenlaTix.Pages;
using ZenlaTix.Interfaces;
using Newtonsoft.Json;
using Xamarin.Forms;
using System.Reflection;
using System.Linq;
using ZenlaTix.Factory;
using ZenlaTix.REST;

namespace ZenlaTix
{
    /// <summary>
    /// All state is per instance. Most commands act on whatever CurrentSRO holds when they run and
    /// ignore the parameter they are given. DeleteCommand and RemoveCommand are the exceptions:
    /// they act on the record passed to them.
    /// </summary>
    public class ServiceOrderViewModel : BaseViewModel, IServiceOrderViewModel
    {
        /// <summary>
        /// Used only by ClockOnCommand. Process returns a success flag, the new clocked-on state
        /// and the clocked-on time text, in that order.
        /// </summary>
        readonly IClockOff clockOff;
        readonly ILogger logger;

        /// <summary>
        /// Query filter that refresh passes to the store while MyCurrent is true. Its values are
        /// quoted literals, in the same form Shared.ValueQuoted builds elsewhere in this class.
        /// </summary>
        readonly Dictionary<string, string> _filter;
        FSSROs _currentSRO;
        /// <summary>
        /// Independent copy of CurrentSRO, made by the CurrentSRO setter through a JSON round trip.
        /// Save hands it to db.SaveAsync as the baseline. Because it is a separate object, edits
        /// made through CurrentSRO never reach it.
        /// </summary>
        FSSROs _origSRO;
        ObservableCollection<LookupViewModel> _sroStatListSource;
        ObservableCollection<LookupViewModel> _statCodeListSource;
        ObservableCollection<LookupViewModel> _customerListSource;
        ObservableCollection<LookupViewModel> _partnerListSource;

        /// <summary>
        /// Supplies the customer, partner and status-code lookups. When it is null,
        /// SetupListSources returns false and Initialize stops at its first step.
        /// </summary>
        ListSources _listSources;
        private FileImageSource _attachmentsImage;
        private FileImageSource _notesImage;
        private FileImageSource _clockOnImage;
        /// <summary>
        /// Rebuilt as a new collection on every refresh, never edited in place.
        /// </summary>
        private ObservableCollection<Grouping<string, string, string, FSSROs>> _groupedSros;
        private bool _isNew;

        /// <summary>
        /// Loads nothing. Records, lookup lists and commands appear only after Initialize.
        /// MyCurrent starts true, so refresh uses the supplied filter from the first call.
        /// </summary>
        public ServiceOrderViewModel(ListSources listSources,
                                      ObservableCollection<FSSROs> sros,
                                          IDatabaseIntegration<FSSROs> db,
                                          IRESTIntegration<FSSROs> rest,
                                          ILogger logger,
                                          IClockOff clockOff,
                                          Dictionary<string, string> filter,
                                          bool serviceHistory = false
                                            )

        {
            this.clockOff = clockOff;
            this.logger = logger;
            _listSources = listSources;
            ServiceHistory = serviceHistory;
            SROs = sros;
            this.db = db;
            this.rest = rest;
            _filter = filter;
            MyCurrent = true;
        }

        /// <summary>
        /// Runs the setup steps in a fixed order and returns false at the first one that fails,
        /// logging it and skipping the rest. SkipRefresh leaves SROs and GroupedSROs as they are.
        /// HasUI is passed on to refresh. With IncludeCommands false, the command properties stay
        /// null.
        /// </summary>
        public async Task<bool> Initialize(bool SkipRefresh, bool HasUI, bool IncludeCommands)
        {
            // Lookup lists come first so pickers bound to them are filled before any record is
            // shown.
            bool rtn = await SetupListSources();
            if (!rtn)
            {
                logger.WriteToLogAsync(true, "Error setting up list sources for IncidentViewModel");
                return rtn;
            }

            // Runs even when SkipRefresh is true, because ChildCommand and the custom-field
            // bindings depend on CustomFields, ChildCollections and ChildList.
            rtn = await RefreshCustom();
            if (!rtn)
            {
                logger.WriteToLogAsync(true, "Error refreshing Custom Fields for IncidentViewModel");
                return rtn;
            }

            if (!SkipRefresh)
            {
                rtn = await refresh(HasUI);
                if (!rtn)
                {
                    logger.WriteToLogAsync(true, "Error refreshing IncidentViewModel");
                    return rtn;
                }
            }

            if (IncludeCommands)
            {
                // Does nothing in service-history mode. bRunForm records whether an order was open
                // before NewRecord replaces CurrentSRO. The detail page is pushed only when none
                // was, so New pressed on an open detail page swaps the record shown instead of
                // stacking another page.
                NewCommand = new Command<FSSROs>(async (nothing) => 
                {
                    if (ServiceHistory) return;
                    var bRunForm = CurrentSRO == null;
                    // Reloads every lookup list when the customer list holds one entry or none.
                    if (CustomerListSource.Count <= 1) await SetupListSources();
                    if (await NewRecord() && bRunForm) await App.NavPage.PushAsync(new ServiceOrderDetail(this));
                });

                // Deletes an order only when nothing hangs off it. It checks attached documents,
                // then notes, then lines, and at the first kind found it shows a toast naming that
                // kind and returns without deleting.
                DeleteCommand = new Command<FSSROs>(async (record) =>
                {
                    bool rslt = false;
                    using (var recs = new DatabaseIntegration<DocumentObjectAndRefViews>(true))
                    {
                        // The documents and notes checks match the table name 'fs_sro', the same
                        // name UIUpdate, DocumentsCommand and NotesCommand use. RemoveCommand
                        // matches 'FSSROs' instead.
                        recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string>() { { "TableName", "'fs_sro'" }, { "TableRowPointer", Shared.ValueQuoted(record.RowPointer) } });
                        if (recs.AllRecords.Count > 0)
                        {
                            Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sDocument, AppResources.sServiceOrder));
                            return;
                        }
                    }
                    using (var recs = new DatabaseIntegration<SLObjectNotes>(true))
                    {
                        recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string>() { { "NhObjectName", "'fs_sro'" }, { "RefRowPointer", Shared.ValueQuoted(record.RowPointer) } });
                        if (recs.AllRecords.Count > 0)
                        {
                            Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sNote, AppResources.sServiceOrder));
                            return;
                        }
                    }
                    var filter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(record.SroNum) } };
                    using (var recs = new DatabaseIntegration<FSSROLines>(filter, true))
                    {
                        recs.AllRecords = await recs.GetRecordsAsync(filter);
                        if (recs.AllRecords.Count > 0)
                        {
                            Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sLine, AppResources.sServiceOrder));
                            return;
                        }
                    }

                    // An order without _ItemId is deleted locally only. Otherwise the server
                    // delete must report success first, and if it fails the local row stays.
                    if (record._ItemId != null)
                    {
                        rslt = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                    }
                    else
                    {
                        rslt = true;
                    }
                    if (rslt)
                    {
                        await db.DeleteRecordAsync(record.RowPointer);
                        // Reloads SROs and GroupedSROs so the deleted order drops out of the list.
                        await refresh(true);
                    }
                }
                );
                // Removes an order and its children from the local store only; it never calls the
                // server. It works through labor, misc, material, operation and line rows in that
                // order. For each row it deletes the attached documents and notes, then the row
                // itself. Each child, document or note is deleted only when IsUpdated is false and
                // _ItemId is set. The order row itself is deleted at the end with no such test.
                RemoveCommand = new Command<FSSROs>(async (sro) =>
                {
                    if (sro == null) return;
                    // The same SroNum filter is given both to the constructor and to
                    // GetRecordsAsync. The parent rows come from that awaited query.
                    foreach (FSSROLabors Labor in await new DatabaseIntegration<FSSROLabors>(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }, true).GetRecordsAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }))
                    {
                        // Documents and notes are read from AllRecords of a new instance built
                        // with the filter, not from an awaited GetRecordsAsync call. The table
                        // name used here is the child type name, 'FSSROLabors'.
                        foreach (DocumentObjectAndRefViews docs in new DatabaseIntegration<DocumentObjectAndRefViews>(new Dictionary<string, string>() { { "TableName", "'FSSROLabors'" }, { "TableRowPointer", Shared.ValueQuoted(Labor.RowPointer) } }, true).AllRecords)
                        {
                            if (!docs.IsUpdated && docs._ItemId != null)
                                await new DatabaseIntegration<DocumentObjectAndRefViews>(true).DeleteRecordAsync(docs.RowPointer);
                        }
                        foreach (SLObjectNotes notes in new DatabaseIntegration<SLObjectNotes>(new Dictionary<string, string>() { { "NhObjectName", "'FSSROLabors'" }, { "RefRowPointer", Shared.ValueQuoted(Labor.RowPointer) } }, true).AllRecords)
                        {
                            if (!notes.IsUpdated && notes._ItemId != null)
                                await new DatabaseIntegration<SLObjectNotes>(true).DeleteRecordAsync(notes.RowPointer);
                        }
                        if (!Labor.IsUpdated && Labor._ItemId != null)
                            await new DatabaseIntegration<FSSROLabors>(true).DeleteRecordAsync(Labor.RowPointer);
                    }
                    // Same pattern for misc rows, with attachments matched under 'FSSROMiscs'.
                    foreach (FSSROMiscs Misc in await new DatabaseIntegration<FSSROMiscs>(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }, true).GetRecordsAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }))
                    {
                        foreach (DocumentObjectAndRefViews docs in new DatabaseIntegration<DocumentObjectAndRefViews>(new Dictionary<string, string>() { { "TableName", "'FSSROMiscs'" }, { "TableRowPointer", Shared.ValueQuoted(Misc.RowPointer) } }, true).AllRecords)
                        {
                            if (!docs.IsUpdated && docs._ItemId != null)
                                await new DatabaseIntegration<DocumentObjectAndRefViews>(true).DeleteRecordAsync(docs.RowPointer);
                        }
                        foreach (SLObjectNotes notes in new DatabaseIntegration<SLObjectNotes>(new Dictionary<string, string>() { { "NhObjectName", "'FSSROMiscs'" }, { "RefRowPointer", Shared.ValueQuoted(Misc.RowPointer) } }, true).AllRecords)
                        {
                            if (!notes.IsUpdated && notes._ItemId != null)
                                await new DatabaseIntegration<SLObjectNotes>(true).DeleteRecordAsync(notes.RowPointer);
                        }
                        if (!Misc.IsUpdated && Misc._ItemId != null)
                            await new DatabaseIntegration<FSSROMiscs>(true).DeleteRecordAsync(Misc.RowPointer);
                    }
                    // Same pattern for material rows, with attachments matched under 'FSSROMatls'.
                    foreach (FSSROMatls Matl in await new DatabaseIntegration<FSSROMatls>(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }, true).GetRecordsAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }))
                    {
                        foreach (DocumentObjectAndRefViews docs in new DatabaseIntegration<DocumentObjectAndRefViews>(new Dictionary<string, string>() { { "TableName", "'FSSROMatls'" }, { "TableRowPointer", Shared.ValueQuoted(Matl.RowPointer) } }, true).AllRecords)
                        {
                            if (!docs.IsUpdated && docs._ItemId != null)
                                await new DatabaseIntegration<DocumentObjectAndRefViews>(true).DeleteRecordAsync(docs.RowPointer);
                        }
                        foreach (SLObjectNotes notes in new DatabaseIntegration<SLObjectNotes>(new Dictionary<string, string>() { { "NhObjectName", "'FSSROMatls'" }, { "RefRowPointer", Shared.ValueQuoted(Matl.RowPointer) } }, true).AllRecords)
                        {
                            if (!notes.IsUpdated && notes._ItemId != null)
                                await new DatabaseIntegration<SLObjectNotes>(true).DeleteRecordAsync(notes.RowPointer);
                        }
                        if (!Matl.IsUpdated && Matl._ItemId != null)
                            await new DatabaseIntegration<FSSROMatls>(true).DeleteRecordAsync(Matl.RowPointer);
                    }
                    // Same pattern for operation rows, with attachments matched under
                    // 'FSSROOpers'.
                    foreach (FSSROOpers Oper in await new DatabaseIntegration<FSSROOpers>(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }, true).GetRecordsAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }))
                    {
                        foreach (DocumentObjectAndRefViews docs in new DatabaseIntegration<DocumentObjectAndRefViews>(new Dictionary<string, string>() { { "TableName", "'FSSROOpers'" }, { "TableRowPointer", Shared.ValueQuoted(Oper.RowPointer) } }, true).AllRecords)
                        {
                            if (!docs.IsUpdated && docs._ItemId != null)
                                await new DatabaseIntegration<DocumentObjectAndRefViews>(true).DeleteRecordAsync(docs.RowPointer);
                        }
                        foreach (SLObjectNotes notes in new DatabaseIntegration<SLObjectNotes>(new Dictionary<string, string>() { { "NhObjectName", "'FSSROOpers'" }, { "RefRowPointer", Shared.ValueQuoted(Oper.RowPointer) } }, true).AllRecords)
                        {
                            if (!notes.IsUpdated && notes._ItemId != null)
                                await new DatabaseIntegration<SLObjectNotes>(true).DeleteRecordAsync(notes.RowPointer);
                        }
                        if (!Oper.IsUpdated && Oper._ItemId != null)
                            await new DatabaseIntegration<FSSROOpers>(true).DeleteRecordAsync(Oper.RowPointer);
                    }
                    // Same pattern for line rows, with attachments matched under 'FSSROLines'.
                    foreach (FSSROLines Line in await new DatabaseIntegration<FSSROLines>(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }, true).GetRecordsAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(sro.SroNum) } }))
                    {
                        foreach (DocumentObjectAndRefViews docs in new DatabaseIntegration<DocumentObjectAndRefViews>(new Dictionary<string, string>() { { "TableName", "'FSSROLines'" }, { "TableRowPointer", Shared.ValueQuoted(Line.RowPointer) } }, true).AllRecords)
                        {
                            if (!docs.IsUpdated && docs._ItemId != null)
                                await new DatabaseIntegration<DocumentObjectAndRefViews>(true).DeleteRecordAsync(docs.RowPointer);
                        }
                        foreach (SLObjectNotes notes in new DatabaseIntegration<SLObjectNotes>(new Dictionary<string, string>() { { "NhObjectName", "'FSSROLines'" }, { "RefRowPointer", Shared.ValueQuoted(Line.RowPointer) } }, true).AllRecords)
                        {
                            if (!notes.IsUpdated && notes._ItemId != null)
                                await new DatabaseIntegration<SLObjectNotes>(true).DeleteRecordAsync(notes.RowPointer);
                        }
                        if (!Line.IsUpdated && Line._ItemId != null)
                            await new DatabaseIntegration<FSSROLines>(true).DeleteRecordAsync(Line.RowPointer);
                    }
                    // The order's own documents and notes, matched by table name 'FSSROs', are
                    // removed after all child rows.
                    foreach (DocumentObjectAndRefViews docs in new DatabaseIntegration<DocumentObjectAndRefViews>(new Dictionary<string, string>() { { "TableName", "'FSSROs'" }, { "TableRowPointer", Shared.ValueQuoted(sro.RowPointer) } }, true).AllRecords)
                    {
                        if (!docs.IsUpdated && docs._ItemId != null)
                            await new DatabaseIntegration<DocumentObjectAndRefViews>(true).DeleteRecordAsync(docs.RowPointer);
                    }
                    foreach (SLObjectNotes notes in new DatabaseIntegration<SLObjectNotes>(new Dictionary<string, string>() { { "NhObjectName", "'FSSROs'" }, { "RefRowPointer", Shared.ValueQuoted(sro.RowPointer) } }, true).AllRecords)
                    {
                        if (!notes.IsUpdated && notes._ItemId != null)
                            await new DatabaseIntegration<SLObjectNotes>(true).DeleteRecordAsync(notes.RowPointer);
                    }
                    // Unlike the children, the order row is removed whatever its IsUpdated and
                    // _ItemId values.
                    await db.DeleteRecordAsync(sro.RowPointer);
                    await refresh(true);
                });
                // Setting CurrentSRO to null also sets _origSRO to null, because the setter
                // serializes null to "null" and reads it back as null.
                BackCommand = new Command<FSSROs>((nothing) =>
                {
                    CurrentSRO = null;
                });

                // Saves the order, then lets clockOff.Process decide the clocked-on state. The
                // icon is changed only when Process reports success. On an exception it logs with
                // a forced toast and broadcasts a "UIUpdate" message with an empty-string sender.
                ClockOnCommand = new Command<FSSROs>(async (nothing) =>
                {
                    try
                    {
                        if (CurrentSRO == null) return;
                        // Save(true) returns false when the save fails and also when the store
                        // reports skipSave. In both cases clocking on does not happen; every other
                        // command that calls Save(true) stops the same way.
                        if (!await Save(true)) return;
                        Tuple<bool, bool, string> rtn = await clockOff.Process(CurrentSRO.SroNum);
                        if (rtn.Item1)
                        {
                            // The state and time come from the clock-off process, not from the
                            // local record.
                            CurrentSRO.DerClockedOn = rtn.Item2;
                            CurrentSRO.DerClockedOnTime = rtn.Item3;
                            if (CurrentSRO.DerClockedOn)
                                ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("timegreen.png");
                            else
                                ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("time.png");
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "ServiceOrderViewModel.ClockOnCommand", ex.Message, forceToast:true);
                        MessagingCenter.Send("", "UIUpdate");
                    }
                });
                // Needs both CustNum and CustSeq. The customer view model comes from the factory
                // held by the main page. The detail page opens only when a customer row matches
                // both keys.
                CustomerCommand = new Command<FSSROs>(async (nothing) =>
                {
                    if (CurrentSRO != null && CurrentSRO.CustNum != null)
                    {
                        if (CurrentSRO.CustSeq != null)
                        {
                            if (!await Save(true)) return;
                            // CustNum goes through Shared.ValueQuoted, while CustSeq is added as
                            // its plain numeric text.
                            var custFilter = new Dictionary<string, string>() { { "CustNum", Shared.ValueQuoted(CurrentSRO.CustNum) }, { "CustSeq", CurrentSRO.CustSeq.Value.ToString() } };
                            var custs = await ((MenuDetailPage)Application.Current.MainPage).customerViewModelFactory.Create(custFilter);
                            custs.CurrentCustomer = await custs.db.GetRecordAsync(custFilter);
                            if (custs.CurrentCustomer != null) await App.NavPage.PushAsync(new CustomerDetail(custs));
                        }
                    }
                });

                // Saving first makes sure the order's row exists before documents are attached
                // under its RowPointer.
                DocumentsCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    await App.NavPage.PushAsync(new Documents("fs_sro", CurrentSRO.RowPointer));
                });

                // Notes are filtered by object name 'fs_sro' and the order's RowPointer, the same
                // keys UIUpdate uses for the notes icon.
                NotesCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    ObjectNotesViewModel noteView = new ObjectNotesViewModel(new Dictionary<string, string>() { { "NhObjectName", "'fs_sro'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentSRO.RowPointer) } }, "fs_sro", CurrentSRO.RowPointer);
                    await App.NavPage.PushAsync(new ObjectNotes(noteView));
                });

                // Differs from PhotoCommand only in the third DoCamera argument, which
                // PhotoCommand sets to false.
                CameraCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    await DependencyService.Get<IIntent>().DoCamera("fs_sro", CurrentSRO.RowPointer);
                });

                PhotoCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    await DependencyService.Get<IIntent>().DoCamera("fs_sro", CurrentSRO.RowPointer, false);
                });

                // Passes the ship-to name and address fields, which CurrentSRO_CustomerChanged
                // fills from the customer record.
                MapCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    await DependencyService.Get<IIntent>().DoMapping(CurrentSRO.ShpToName, CurrentSRO.ShpToAddr1, CurrentSRO.ShpToCity, CurrentSRO.ShpToState, CurrentSRO.ShpToZip);
                });

                PhoneCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    DependencyService.Get<IIntent>().DoCall(CurrentSRO.Phone);
                });

                // Sends to the order's single email address, with the order number as subject and
                // an empty body.
                EmailCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    DependencyService.Get<IIntent>().DoEmail(new string[] { CurrentSRO.Email }, CurrentSRO.SroNum, "", null);
                });

                // Opens labor entry only when at least one operation row exists for the order.
                // Otherwise a toast says an operation must exist. The labor view model filter adds
                // Type 'A' next to SroNum.
                LaborCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    using (var tmpRecs = new DatabaseIntegration<FSSROOpers>(true))
                    {
                        if (await tmpRecs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) } }) != null)
                        {
                            var laborView = await ServiceOrderLaborVMFactory.CreateAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) }, { "Type", "'A'" } }, CurrentSRO.SroNum, null, null, false, "A");
                            await App.NavPage.PushAsync(new ServiceOrderLaborTrans(laborView));
                        }
                        else
                            Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                    }
                });

                // Same operation-exists rule as LaborCommand, opening the misc screen instead.
                MiscCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    using (var tmpRecs = new DatabaseIntegration<FSSROOpers>(true))
                    {
                        if (await tmpRecs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) } }) != null)
                        {
                            var miscView = new ServiceOrderMiscViewModel(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) }, { "Type", "'A'" } }, CurrentSRO.SroNum, null, null, false, "A");
                            await App.NavPage.PushAsync(new ServiceOrderMiscTrans(miscView));
                        }
                        else
                            Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                    }
                });

                // Same operation-exists rule as LaborCommand, opening the material screen instead.
                MatlCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    using (var tmpRecs = new DatabaseIntegration<FSSROOpers>(true))
                    {
                        if (await tmpRecs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) } }) != null)
                        {
                            var matlView = new ServiceOrderMatlViewModel(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) }, { "Type", "'A'" } }, CurrentSRO.SroNum, null, null, false, "A");
                            await App.NavPage.PushAsync(new ServiceOrderMatlTrans(matlView));
                        }
                        else
                            Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                    }
                });

                // Runs SignOffCommand with IsEstimate false. SignOffCommand is assigned just
                // below, but the lambda reads the property only when executed, so it is set by
                // then.
                WorkOrderCommand = new Command<FSSROs>((nothing) => { SignOffCommand.Execute(false); });

                // Shows the work order screen for the current order, as an estimate when
                // IsEstimate is true. Nothing happens when no order is open.
                SignOffCommand = new Command<bool>(async (IsEstimate) =>
                {
                    if (CurrentSRO != null)
                    {
                        // This view model is built before Save, so it takes the SroNum the order
                        // holds at that moment.
                        var woView = new WorkOrderViewModel(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) } }, "S", CurrentSRO.SroNum, null, null, IsEstimate);
                        if (!await Save(true)) return;
                        await woView.refresh(true);
                        await App.NavPage.PushAsync(new ServiceWorkOrder(woView));
                    }
                });
                // As in SignOffCommand, the line view model is created from the current SroNum
                // before the save, then refreshed and shown.
                LineCommand = new Command<FSSROs>(async (nothing) => {
                    var SROLines = new ServiceOrderLineViewModel(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) } }, CurrentSRO.SroNum);
                    if (!await Save(true)) return;
                    await SROLines.refresh(true);
                    await App.NavPage.PushAsync(new ServiceOrderLines(SROLines));
                });
                AuthCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    await App.NavPage.PushAsync(new CreditCardAuth(CurrentSRO));
                });

                // Opens operations for the first line row the store returns for this order, using
                // that row's SroLine. With no line at all, a toast says a line must exist.
                OperationCommand = new Command<FSSROs>(async (nothing) => {
                    if (!await Save(true)) return;
                    int Line = 0;
                    using (var tmpLines = new DatabaseIntegration<FSSROLines>(true))
                    {
                        var rec = await tmpLines.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) } });
                        if (rec != null)
                        {
                            Line = rec.SroLine;
                            var SROOpers = new ServiceOrderOperViewModel(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentSRO.SroNum) } }, CurrentSRO.SroNum, Line, false);
                            await App.NavPage.PushAsync(new ServiceOrderOperations(SROOpers));
                        }
                        else
                            Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sLine, AppResources.sSRO));
                    }
                });
                // selection is a caption from ChildList. After saving, the reflected properties of
                // FSSROs, ChildCollections and CustomFields are handed to Shared.CallCustomChild
                // together with the current order.
                ChildCommand = new Command<string>   (async (selection) => 
                {
                    if (!await Save(true)) return;
                    if (CurrentSRO != null)
                    {
                        var fields = typeof(FSSROs).GetRuntimeProperties().ToArray();
                        Shared.CallCustomChild(ChildCollections, selection, CurrentSRO, fields, CustomFields);
                    }
                });
            }
            // Reaching this point means every step that ran returned true.
            return rtn;
        }

        /// <summary>
        /// Called when a stored key changes from OriginalValue to NewValue. Only the SroNum column
        /// of FSSROs is handled. It renames the open order, rewrites RefNum on FSSchedules rows
        /// with RefType 'S' that pointed at the old number, and moves the clocked-on setting.
        /// Example: TBD0000004 remapped to a server number also moves a clock-on held against
        /// TBD0000004.
        /// </summary>
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)

        {
            try
            {
                if (sender == null) return;
                if (rfield == null) return;
                if (sender.ToString() == "FSSROs" && rfield.ColumnName == "SroNum")
                {
                    // A remap missing either value is ignored, so no field is ever set to null
                    // here.
                    if (rfield.OriginalValue == null || rfield.NewValue == null) return;
                    if (CurrentSRO != null && CurrentSRO.SroNum == rfield.OriginalValue) CurrentSRO.SroNum = rfield.NewValue;
                    // This store update is started without being awaited.
                    db.UpdateRecordAsync("FSSchedules", "RefNum", rfield.NewValue, new Dictionary<string, string>() { { "RefType", "'S'" }, { "RefNum", Shared.ValueQuoted(rfield.OriginalValue) } });
                    if (Shared.LocalSettings.gClockedOnSRO == rfield.OriginalValue) Shared.LocalSettings.gClockedOnSRO = rfield.NewValue;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderViewModel.RestPostUpload", ex.Message, forceToast:true);
            }
            return;
        }

        /// <summary>
        /// Loads the custom field definitions for IDO 'FSSROs' in Sequence order, setting HasCustom
        /// when there is at least one. It then loads the child collections and builds ChildList
        /// from their captions, in the same order. Any exception is logged with a toast and gives
        /// false.
        /// </summary>
        public async Task<bool> RefreshCustom()
        {
            try
            {
                using (var dbFields = new DatabaseIntegration<SLMobileDeviceFields>(true))
                {
                    var tmpFields = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSSROs'" } }, "", 0, "Sequence ASC");
                    CustomFields = tmpFields;
                    if (CustomFields.Count > 0) HasCustom = true;
                }

                using (var dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>(true))
                {
                    var tmpFields = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSSROs'" } });
                    this.ChildCollections = tmpFields;
                    // A fresh list on each call keeps repeated calls from adding the captions
                    // twice.
                    this.ChildList = new List<string>();
                    foreach (SLMobileDeviceChildIDOs ido in ChildCollections)
                        this.ChildList.Add(ido.ListCaption);
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderViewModel.RefreshCustom", ex.Message, forceToast:true);
                return false;
            }
        }
        /// <summary>
        /// Set by UIUpdate: a green icon when the order has attached documents, the plain icon
        /// otherwise.
        /// </summary>
        public FileImageSource AttachmentsImage
        {
            get => _attachmentsImage; set
            {
                _attachmentsImage = value; RaisePropertyChanged("AttachmentsImage");
            }
        }

        /// <summary>
        /// Set by UIUpdate in the same way, based on whether the order has notes.
        /// </summary>
        public FileImageSource NotesImage
        {
            get => _notesImage; set
            {
                _notesImage = value; RaisePropertyChanged("NotesImage");
            }
        }

        /// <summary>
        /// Set by UIUpdate and ClockOnCommand from CurrentSRO.DerClockedOn.
        /// </summary>
        public FileImageSource ClockOnImage
        {
            get => _clockOnImage; set
            {
                _clockOnImage = value; RaisePropertyChanged("ClockOnImage");
            }
        }

        /// <summary>
        /// Store for orders. Save, refresh, the delete commands and RemapKeys all use it, and
        /// Cleanup disposes it.
        /// </summary>
        public IDatabaseIntegration<FSSROs> db { get; set; }
        public IRESTIntegration<FSSROs> rest { get; set; }
        /// <summary>
        /// refresh clears and refills this same collection, so bindings keep pointing at one
        /// instance.
        /// </summary>
        public ObservableCollection<FSSROs> SROs { get; set; }

        /// <summary>
        /// When true, refresh sorts groups newest first and NewCommand does nothing.
        /// </summary>
        public bool ServiceHistory { get; set; }

        /// <summary>
        /// Set only by CurrentSRO_StatChanged.
        /// </summary>
        public bool IsNew
        {
            get => _isNew; set
            {
                _isNew = value;
                RaisePropertyChanged("IsNew");
            }
        }

        public ObservableCollection<Grouping<string, string, string, FSSROs>> GroupedSROs
        {
            get => _groupedSros; set
            {
                _groupedSros = value; RaisePropertyChanged("GroupedSROs");
            }
        }

        /// <summary>
        /// The setter order matters. The snapshot is taken before CurrentSRO_StatChanged runs, so
        /// if StatChanged turns SroStat from "C" back to "O", the snapshot still holds "C" and Save
        /// sees a change. Example: assigning an order with SroStat "C" and an empty _ItemId leaves
        /// _origSRO at "C", sets CurrentSRO to "O", and sets IsNew to true.
        /// </summary>
        public FSSROs CurrentSRO
        {
            get => _currentSRO;
            set
            {
                _currentSRO = value;

                // The JSON round trip copies every serialized property into a separate object. For
                // null it yields null.
                string str = JsonConvert.SerializeObject(value);
                _origSRO = JsonConvert.DeserializeObject<FSSROs>(str);

                RaisePropertyChanged("CurrentSRO");
                if (value != null)
                {
                    // Status rules and icons are re-evaluated only for a real record. Clearing to
                    // null leaves the icons as they were.
                    CurrentSRO_StatChanged(null, new EventArgs());
                    UIUpdate();
                }
            }
        }

        public ObservableCollection<LookupViewModel> CustomerListSource { get => _customerListSource; set { _customerListSource = value; RaisePropertyChanged("CustomerListSource"); } }
        /// <summary>
        /// Holds the fixed O/C/E status list built in SetupListSources.
        /// </summary>
        public ObservableCollection<LookupViewModel> SroStatListSource { get => _sroStatListSource; set { _sroStatListSource = value; } }

        public ObservableCollection<LookupViewModel> StatCodeListSource { get => _statCodeListSource; set { _statCodeListSource = value; RaisePropertyChanged("StatCodeListSource"); } }
        public ObservableCollection<LookupViewModel> PartnerListSource { get => _partnerListSource; set { _partnerListSource = value; RaisePropertyChanged("PartnerListSource"); } }

        /// <summary>
        /// When false, refresh passes a null filter and loads every order in the store.
        /// </summary>
        public bool MyCurrent { get; set; }

        /// <summary>
        /// Every command below is assigned only in Initialize with IncludeCommands true, and only
        /// if it is assigned there at all.
        /// </summary>
        public ICommand NewCommand { get; protected set; }
        public ICommand DeleteCommand { get; protected set; }
        public ICommand RemoveCommand { get; protected set; }
        public ICommand BackCommand { get; protected set; }
        public ICommand CustomerCommand { get; protected set; }
        public ICommand ClockOnCommand { get; protected set; }
        public ICommand CameraCommand { get; protected set; }
        public ICommand PhotoCommand { get; protected set; }
        public ICommand DocumentsCommand { get; protected set; }
        public ICommand NotesCommand { get; protected set; }
        public ICommand MapCommand { get; protected set; }
        public ICommand EmailCommand { get; protected set; }
        public ICommand PhoneCommand { get; protected set; }
        public ICommand LaborCommand { get; protected set; }
        public ICommand MiscCommand { get; protected set; }
        public ICommand MatlCommand { get; protected set; }
        public ICommand AuthCommand { get; protected set; }
        public ICommand SignOffCommand { get; protected set; }
        public ICommand WorkOrderCommand { get; protected set; }
        public ICommand LineCommand { get; protected set; }
        public ICommand OperationCommand { get; protected set; }
        public ICommand InspectionCommand { get; protected set; }

        /// <summary>
        /// Explicit interface property that reads and writes the same CustomFields as the base view
        /// model.
        /// </summary>
        List<SLMobileDeviceFields> IServiceOrderViewModel.CustomFields { get { return CustomFields; } set { CustomFields = value; } }

        /// <summary>
        /// Saves CurrentSRO by passing it and its snapshot to db.SaveAsync. After a fresh insert,
        /// it may also create a first line and a first operation for the order. The list is
        /// reloaded when the store hands back a record other than CurrentSRO. With checkSkip true,
        /// a skipped save also returns false. No open order returns true, and an exception is
        /// logged and returns false.
        /// </summary>
        public async Task<bool> Save(bool checkSkip = false)
        {
            try
            {
                if (CurrentSRO != null)
                {
                    var tmp = await db.SaveAsync(CurrentSRO, _origSRO);
                    if (!tmp.skipSave && tmp.insert)
                    {
                        // Line and operation creation happens only when auto-creation is switched
                        // on and the order has never been uploaded.
                        if (Shared.LocalSettings != null && Shared.LocalSettings.gAutoCreateSRO && CurrentSRO._ItemId == null)
                        {
                            var sroNum = CurrentSRO.SroNum;
                            var sroList = Shared.ValueQuoted(sroNum);
                            string remap = null;
                            // A TBD order may already have been given a server number. If so, the
                            // line filter becomes a parenthesized list of both quoted numbers, so
                            // lines stored under either number are found.
                            if (CurrentSRO.SroNum.StartsWith("TBD"))
                            {
                                using (var Remap = new DatabaseIntegration<LOCAL_RemapFields>(true))
                                {
                                    remap = (await Remap.GetRecordAsync(new Dictionary<string, string> { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(sroNum) } }))?.NewValue;
                                    if (remap != null) sroList = "(" + Shared.ValueQuoted(remap) + "," + Shared.ValueQuoted(sroNum) + ")";
                                }
                            }
                            ServiceOrderLineViewModel lineVM = new ServiceOrderLineViewModel(new Dictionary<string, string>() { { "SroNum", sroList } }, sroNum); // filter with remap regardless
                            await lineVM.refresh(true);
                            // An order that already has lines gets neither a new line nor a new
                            // operation.
                            if (lineVM.SROLines.Count == 0)
                            {
                                if (await lineVM.NewRecord(sroNum)) // use possible remapped Num
                                {
                                    if (await lineVM.Save(false, true))
                                    {
                                        await lineVM.refresh(true);
                                        // The operation is tied to the line just saved, through
                                        // its SroLine, and uses the same number list as the line
                                        // lookup.
                                        ServiceOrderOperViewModel operVM = new ServiceOrderOperViewModel(new Dictionary<string, string>() { { "SroNum", sroList }, { "SroLine", lineVM.CurrentLine.SroLine.ToString() } }, sroNum, lineVM.CurrentLine.SroLine, true);
                                        if (await operVM.NewRecord(sroNum)) // use possible remapped Num
                                        {
                                            if (await operVM.Save(false, true))
                                            {
                                                await operVM.refresh(true);
                                            }
                                        }
                                        operVM = null;
                                    }
                                }
                                lineVM = null;
                            }
                        }
                    }
                    // The comparison uses ==, so a record returned by the store triggers a reload
                    // of SROs and GroupedSROs unless it counts as equal to CurrentSRO.
                    if (!(CurrentSRO == tmp.record))
                    {
                        await refresh(true);
                    }
                    if (checkSkip)
                        return tmp.result && !tmp.skipSave;
                    else
                        return tmp.result;
                }
                else return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderViewModel.Save", ex.Message, forceToast:true);
                return false;
            }
        }

        /// <summary>
        /// Saves the open order first and gives up if that save fails or is skipped. It then
        /// creates an order with a new GUID row pointer, the device time, the user's partner, the
        /// next TBD number, status "O" and the status code from the first FSParms record (null if
        /// there is none). Assigning it through CurrentSRO takes the snapshot and, since _ItemId is
        /// null, sets IsNew to true.
        /// </summary>
        async Task<bool> NewRecord()
        {
            try
            {
                DatabaseIntegration<FSParms> dbParms = new DatabaseIntegration<FSParms>(true);
                var ServParm = await dbParms.GetRecordAsync();
                if (!await Save(true)) return false;
                CurrentSRO = new FSSROs
                {
                    RowPointer = System.Guid.NewGuid().ToString(),
                    OpenDate = await DependencyService.Get<IIntent>().GetTime(),
                    PartnerId = Shared.LocalSettings.gPartner,
                    SroNum = await GetNextTBD(),
                    SroStat = "O",
                    StatCode = ServParm?.StatCode
                };
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderViewModel.NewRecord", ex.Message, forceToast:true);
                return false;
            }
        }

        /// <summary>
        /// Chooses the attachment, notes and clock icons for the open order. It is async void, so
        /// callers cannot await it and exceptions from the queries are not caught here. When the
        /// order is not clocked on, DerClockedOnTime is also cleared.
        /// </summary>
        public async override void UIUpdate()
        {
            if (CurrentSRO != null)
            {
                using (var docs = new DatabaseIntegration<DocumentObjectAndRefViews>(true))
                {
                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string>() { { "TableRowPointer", Shared.ValueQuoted(CurrentSRO.RowPointer) }, { "TableName", "'fs_sro'" } });
                    if (docs.AllRecords.Count > 0)
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attachgreen.png");
                    else
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attach.png");
                }
                using (var notes = new DatabaseIntegration<SLObjectNotes>(true))
                {
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string>() { { "NhObjectName", "'fs_sro'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentSRO.RowPointer) } });
                    if (notes.AllRecords.Count > 0)
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notesgreen.png");
                    else
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notes.png");
                }
                if (CurrentSRO.DerClockedOn)
                    ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("timegreen.png");
                else
                {
                    ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("time.png");
                    CurrentSRO.DerClockedOnTime = null;
                }
            }
        }

        /// <summary>
        /// Reloads orders and regroups them by calendar day. It returns true without doing anything
        /// when SROs or db is null, as after Cleanup. Records arrive sorted by SroNum and are then
        /// stably sorted by OpenDate. Each group key is OpenDate formatted with the current UI
        /// culture's long date pattern. Example: three orders opened over two days give two groups,
        /// in ascending day order, or descending in service-history mode.
        /// </summary>
        public async override Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                if (SROs == null || db == null)
                    return true;
                Dictionary<string, string> filter;
                if (MyCurrent)
                    filter = _filter;
                else filter = null;
                var items = await db.GetRecordsAsync(filter, "", 0, "SroNum ASC");
                // The clear and refill run under a lock on this instance, so other code locking
                // the same instance never sees SROs half filled.
                lock (this)
                {
                    SROs?.Clear();
                    foreach (FSSROs item in items)
                        SROs?.Add(item);
                }
                if (items != null)
                {
                    IEnumerable<Grouping<string, string, string, FSSROs>> Sorted;
                    if (ServiceHistory)
                    {
                        Sorted = items.OrderByDescending((sro) => sro.OpenDate).GroupBy((sro) => sro.OpenDate.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.LongDatePattern)).Select((sroGroup) => new Grouping<string, string, string, FSSROs>(sroGroup.Key, null, null, sroGroup));
                    }
                    else
                    {
                        Sorted = items.OrderBy((sro) => sro.OpenDate).GroupBy((sro) => sro.OpenDate.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.LongDatePattern)).Select((sroGroup) => new Grouping<string, string, string, FSSROs>(sroGroup.Key, null, null, sroGroup));
                    }
                    // With HasUI, the new grouped collection is assigned on the main thread, since
                    // screens are bound to it. Without HasUI, it is assigned directly on the
                    // calling thread.
                    if (HasUI)
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            GroupedSROs = new ObservableCollection<Grouping<string, string, string, FSSROs>>(Sorted);
                            // True when no order matched, which also means no groups.
                            NoRecords = GroupedSROs?.Count == 0;
                        });
                    else
                    {
                        GroupedSROs = new ObservableCollection<Grouping<string, string, string, FSSROs>>(Sorted);
                        NoRecords = GroupedSROs?.Count == 0;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderViewModel.Refresh", ex.Message, forceToast:true);
                return false;
            }
        }

        /// <summary>
        /// Enforces the closed-status rule and sets Enabled and IsNew. An order with an empty
        /// _ItemId or _ItemId "uploaded" cannot stay closed: it goes back to "O" with a warning
        /// toast. A closed order is disabled. IsNew is true for such orders and for disabled ones.
        /// Example: an order with a real _ItemId and status "C" stays closed, gets Enabled false
        /// and IsNew true.
        /// </summary>
        public void CurrentSRO_StatChanged(object sender, EventArgs e)
        {
            try
            {
                if (CurrentSRO == null) return;
                if (CurrentSRO.SroStat == "C")
                {
                    if (string.IsNullOrEmpty(CurrentSRO._ItemId) || CurrentSRO._ItemId == "uploaded") // REST uploader would do this but it may need to happen while offline
                    {
                        Shared.DoToast(string.Format(AppResources.mWNoCompare1, AppResources.sServiceOrder, AppResources.sClosed, AppResources.sState, AppResources.sNew));
                        CurrentSRO.SroStat = "O";
                    }
                }
                if (CurrentSRO.SroStat == "C")
                    CurrentSRO.Enabled = false;
                else
                    CurrentSRO.Enabled = true;
                if (string.IsNullOrEmpty(CurrentSRO._ItemId) || CurrentSRO._ItemId == "uploaded" || !CurrentSRO.Enabled)
                    IsNew = true;
                else
                    IsNew = false;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderViewModel StateChanged", ex.Message, forceToast:true);
            }
        }

        /// <summary>
        /// Copies ship-to name, address, contact, phone and email from the customer matching
        /// CustNum and CustSeq. If CustNum is null or no customer matches, these fields and CustSeq
        /// are cleared. It is async void, so the fields change only after the lookup finishes.
        /// </summary>
        public async void CurrentSRO_CustomerChanged(object sender, EventArgs e)
        {
            if (CurrentSRO != null)
            {
                SLCustomers cust = null;
                if (CurrentSRO.CustNum != null && CurrentSRO.CustSeq != null)
                    cust = await new DatabaseIntegration<SLCustomers>(true).GetRecordAsync(new Dictionary<string, string>() { { "CustNum", Shared.ValueQuoted(CurrentSRO.CustNum) }, { "CustSeq", Shared.ValueQuoted(CurrentSRO.CustSeq.ToString())} });
                if (cust != null)
                {
                    CurrentSRO.ShpToName = cust.Name;
                    CurrentSRO.ShpToAddr1 = cust.Addr_1;
                    CurrentSRO.ShpToCity = cust.City;
                    CurrentSRO.ShpToState = cust.State;
                    CurrentSRO.ShpToZip = cust.Zip;
                    CurrentSRO.ShpToZip = cust.Zip;
                    CurrentSRO.Contact = cust.Contact_1;
                    CurrentSRO.Phone = cust.Phone_1;
                    CurrentSRO.Email = cust.ExternalEmailAddr;
                }
                if (CurrentSRO.CustNum == null || cust == null)
                {
                    CurrentSRO.ShpToName = null;
                    CurrentSRO.CustSeq = null;
                    CurrentSRO.ShpToAddr1 = null;
                    CurrentSRO.ShpToCity = null;
                    CurrentSRO.ShpToState = null;
                    CurrentSRO.ShpToZip = null;
                    CurrentSRO.ShpToZip = null;
                    CurrentSRO.Contact = null;
                    CurrentSRO.Phone = null;
                    CurrentSRO.Email = null;
                }
            }
        }

        /// <summary>
        /// Finds the highest TBD number by string comparison, among the loaded orders and the
        /// original values of SroNum remaps, and returns the next one padded to seven digits.
        /// Remaps count as well, so a temporary number already renamed by the server is not reused
        /// even after it leaves SROs. Example: highest is TBD0000009, so 9 becomes 10 and the
        /// result is TBD0000010. If none are found, the result is TBD0000001.
        /// </summary>
        async Task<string> GetNextTBD()
        {
            string tbdSRO = "";
            for (int i = 0; i < SROs.Count; i++)
            {
                if (SROs[i].SroNum.StartsWith("TBD"))
                {
                    // The string comparison gives numeric order only while every number has the
                    // same seven-digit zero padding.
                    if (string.Compare(SROs[i].SroNum, tbdSRO) > 0)
                        tbdSRO = SROs[i].SroNum;
                }
            }
            using (var recs = new DatabaseIntegration<LOCAL_RemapFields>(true))
            {
                foreach (LOCAL_RemapFields remap in await recs.GetRecordsAsync(new Dictionary<string, string> { { "ColumnName", "'SroNum'" } }))
                {
                    if (remap.OriginalValue.StartsWith("TBD"))
                    {
                        if (string.Compare(remap.OriginalValue, tbdSRO) > 0)
                            tbdSRO = remap.OriginalValue;
                    }
                }
            }
            if (tbdSRO == "")
                tbdSRO = "TBD0000001";
            else
            {
                // Drops the "TBD" prefix and the leading zeros, then parses the rest with
                // Shared.GetInteger.
                int tbd = Shared.GetInteger(tbdSRO.Substring(3).TrimStart(new char[] { '0' }));
                tbd++;
                tbdSRO = "TBD" + tbd.ToString().PadLeft(7, '0');
            }
            return tbdSRO;
        }
        /// <summary>
        /// Builds the fixed status list (O open, C closed, E estimate), then loads the customer,
        /// partner and status-code lists from the provider, and finally runs the base setup. With
        /// no provider it returns false before changing anything.
        /// </summary>
        public override async Task<bool> SetupListSources()
        {
            if (_listSources == null)
                return false;
            _sroStatListSource = new ObservableCollection<LookupViewModel>()
            {
                 new LookupViewModel() { field1 = "O", field2 = AppResources.sOpen },
                 new LookupViewModel() { field1 = "C", field2 = AppResources.sClosed },
                 new LookupViewModel() { field1 = "E", field2 = AppResources.sEstimate }
            };
            CustomerListSource = await _listSources?.GetCustomerListSource();
            PartnerListSource = await _listSources?.GetPartnerListSource();
            StatCodeListSource = await _listSources?.GetStatCodeListSource();
            return await base.SetupListSources();
        }
        /// <summary>
        /// Releases the view model. Clearing CurrentSRO also clears the snapshot. db is disposed,
        /// and SROs and the list provider are set to null. After this, refresh returns true without
        /// loading, and SetupListSources returns false.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            PartnerListSource = null;
            StatCodeListSource = null;
            SroStatListSource = null;
            CurrentSRO = null;
            db.Dispose(true);
            rest = null;
            SROs = null;
            _listSources = null;
        }
    }
}
