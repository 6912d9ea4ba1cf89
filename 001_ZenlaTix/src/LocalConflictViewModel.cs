/*
 * Backs the conflict list: it loads LOCAL_Conflicts rows that match a filter and offers commands
 * that resolve, revert, clear or open the record behind each conflict. Most commands build a
 * second instance with a narrower filter (same RefRowPointer, sometimes also the same
 * HeaderRowPointer and a null ResolutionMethod entry). They call its refresh(false) so its
 * collection is filled before they continue, then save, write back or delete each related row
 * through that instance's db. When a command writes to the referenced record, it uses the record's
 * own table, or LocalCustomRecords when that table is absent locally or its SLMobileDeviceIDOs
 * entry has ShownInBase false. Each command that runs to its end raises CollectionChanged and
 * sends "DoRefresh"; LocalCommand, HostCommand and UpdateCommand also await Shared.UploadData just
 * before that.
 */
using ZenlaTix.REST;
using ZenlaTix.Pages;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Globalization;

namespace ZenlaTix
{
    /// <summary>
    /// Instances serve both as the page's view model and as short-lived helpers that commands
    /// create only to query and save related conflict rows. Some of those helpers are released with
    /// Cleanup afterwards.
    /// </summary>
    public class LocalConflictViewModel : BaseViewModel
    {
        /// <summary>
        /// refresh reads through this connection, and commands save and delete through it. Cleanup
        /// disposes it and sets Conflicts to null, after which refresh returns at once.
        /// </summary>
        public DatabaseIntegration<LOCAL_Conflicts> db { get; set; }
        /// <summary>
        /// Raised with a null sender after a command finishes its database work. It is separate
        /// from the ObservableCollection's own change notifications and fires even when Conflicts
        /// did not change.
        /// </summary>
        public event EventHandler CollectionChanged;
        private ObservableCollection<LOCAL_Conflicts> _conflicts;

        /// <summary>
        /// Set to false at the start of every refresh and to true when any loaded row has
        /// IsInformational false, so it reflects only the latest query.
        /// </summary>
        public bool ContainsError { get { return containsError; } internal set { containsError = value; } }

        /// <summary>
        /// refresh clears and refills this same collection instead of assigning a new one, so bound
        /// views keep their reference. Only the constructor and Cleanup assign it, and each
        /// assignment raises a "Conflicts" property change.
        /// </summary>
        public ObservableCollection<LOCAL_Conflicts> Conflicts
        {
            get { return _conflicts; }
            set
            {
                _conflicts = value;
                RaisePropertyChanged("Conflicts");
            }
        }
        public ICommand RevertCommand { get; protected set; }
        public ICommand CorrectCommand { get; protected set; }
        public ICommand ClearCommand { get; protected set; }
        public ICommand ClearWarningsCommand { get; protected set; }
        public ICommand ClearAllCommand { get; protected set; }
        public ICommand LocalCommand { get; protected set; }
        public ICommand HostCommand { get; protected set; }
        public ICommand UpdateCommand { get; protected set; }
        /// <summary>
        /// Column-to-value conditions handed unchanged to every refresh query. Callers in this
        /// class quote string values with Shared.ValueQuoted, pass "1" unquoted for
        /// IsInformational, or pass null for the whole filter as ClearAllCommand does.
        /// </summary>
        private readonly Dictionary<string, string> _filter;
        private bool containsError;
        /// <summary>
        /// Only stores the filter and wires the commands; nothing is loaded until refresh is
        /// called.
        /// </summary>
        public LocalConflictViewModel(Dictionary<string, string> filter)
        {
            Conflicts = new ObservableCollection<LOCAL_Conflicts>();
            db = new DatabaseIntegration<LOCAL_Conflicts>();
            _filter = filter;
            // Keeps the device's value: it marks the conflict "L", saves it, then gives related
            // rows the same method. Unlike HostCommand and UpdateCommand, it writes nothing into
            // the referenced record.
            LocalCommand = new Command<LOCAL_Conflicts>(async (conf) =>
              {
                  bool useCustom = false;
                  conf.ResolutionMethod = "L";
                  // Only a field-level row (Message null) has its own LocalValue normalized here.
                  // The loop further down normalizes every DateTime row on the record, whatever
                  // its Message.
                  if (conf.ColumnType == "DateTime" && conf.Message == null)
                  {
                      DateTime? dt = null;
                      try
                      {
                          // The pattern joins the UI culture's short date and long time patterns
                          // with a space. For a culture with "M/d/yyyy" and "h:mm:ss tt" it is
                          // "M/d/yyyy h:mm:ss tt". A string not in exactly that form throws; the
                          // exception is only logged and LocalValue stays as it was.
                          dt = DateTime.ParseExact(conf.LocalValue, string.Join(" ", CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern), CultureInfo.CurrentUICulture);
                      }
                      catch (Exception ex)
                      {
                          Shared.WriteToLog(true, "LocalCommand", ex.Message); } if (dt != null)
                      {
                          // Rewrites the value into a culture-independent form; for example, a
                          // time part of 2:05:09 PM becomes 14:05:09.000. When the culture's long
                          // time pattern has no fraction, the milliseconds are always 000.
                          conf.LocalValue = dt.Value.ToString("yyyyMMdd HH:mm:ss.fff");
                      }
                  }
                  // A failed save stops the command here, before any related row is touched, any
                  // upload runs or any listener is told.
                  if (!(await db.SaveAsync(conf)).result) return;
                  // A non-null Message marks a record-level conflict. Every conflict row sharing
                  // its RefRowPointer is resolved with it, including the row saved just above.
                  if (conf.Message != null) //external conflict
                  {
                      var tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string> { { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      // When the referenced table does not exist locally, the conflict is
                      // redirected to LocalCustomRecords. The IDO lookup below is then skipped.
                      if (!tmpConflicts.db.TableExists(conf.TableName))
                      {
                          conf.TableName = "LocalCustomRecords";
                          useCustom = true;
                      }
                      if (!useCustom)
                      {
                          using (var customdb = new DatabaseIntegration<SLMobileDeviceIDOs>())
                          {
                              // An IDO entry with ShownInBase false also redirects to
                              // LocalCustomRecords. When no entry is found (null), the table name
                              // is left unchanged.
                              var ido = await customdb.GetRecordAsync(new Dictionary<string, string> { { "IdoName", Shared.ValueQuoted(conf.TableName) } });
                              if (ido != null && ido.ShownInBase == false)
                              {
                                  conf.TableName = "LocalCustomRecords";
                                  useCustom = true;
                              }
                          }
                      }
                      // refresh(false) fills Conflicts before it returns. On the UI path the list
                      // is refilled later on the main thread, so this loop might not see the rows
                      // yet.
                      await tmpConflicts.refresh(false);
                      foreach (LOCAL_Conflicts tmpConf in tmpConflicts.Conflicts)
                      {
                          // Only the in-memory TableName changes before the save below, so the
                          // saved row records the redirected table.
                          if (useCustom) tmpConf.TableName = "LocalCustomRecords";
                          tmpConf.ResolutionMethod = conf.ResolutionMethod;
                          if (tmpConf.ColumnType == "DateTime")
                          {
                              DateTime? dt = null;
                              try
                              {
                                  dt = DateTime.ParseExact(tmpConf.LocalValue, string.Join(" ", CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern), CultureInfo.CurrentUICulture);
                              }
                              catch (Exception ex)
                              {
                                  Shared.WriteToLog(true, "LocalCommand", ex.Message); } if (dt != null)
                              {
                                  tmpConf.LocalValue = dt.Value.ToString("yyyyMMdd HH:mm:ss.fff");
                              }
                          }
                          // Each related row is saved with the method taken from conf, which is
                          // always "L" in this command.
                          await tmpConflicts.db.SaveAsync(tmpConf);
                      }
                  }
                  else
                  {
                      // A field-level conflict only looks for other rows of the same record and
                      // header that carry the null ResolutionMethod condition.
                      var tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string> { { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) },
                                                                                                                   { "HeaderRowPointer", Shared.ValueQuoted(conf.HeaderRowPointer) },
                                                                                                                   { "ResolutionMethod", null} });
                      if (!tmpConflicts.db.TableExists(conf.TableName))
                      {
                          conf.TableName = "LocalCustomRecords";
                          useCustom = true;
                      }
                      if (!useCustom)
                      {
                          using (var customdb = new DatabaseIntegration<SLMobileDeviceIDOs>())
                          {
                              var ido = await customdb.GetRecordAsync(new Dictionary<string, string> { { "IdoName", Shared.ValueQuoted(conf.TableName) } });
                              if (ido != null && ido.ShownInBase == false)
                              {
                                  conf.TableName = "LocalCustomRecords";
                                  useCustom = true;
                              }
                          }
                      }
                      await tmpConflicts.refresh(false);
                      // A single match gets the same method. With zero matches, or with two or
                      // more, every row stays as it is.
                      if (tmpConflicts.Conflicts.Count == 1)
                      {
                          var tmpConf = tmpConflicts.Conflicts[0];
                          tmpConf.ResolutionMethod = conf.ResolutionMethod;

                          await tmpConflicts.db.SaveAsync(tmpConf);
                      }
                  }
                  // The upload is awaited before the notifications below, so listeners are told
                  // only after it completes or throws.
                  await Shared.UploadData();
                  CollectionChanged?.Invoke(null, new EventArgs());
                  // Broadcasts the message "DoRefresh" with the string "confDetail" as sender, in
                  // addition to the CollectionChanged event.
                  MessagingCenter.Send<string>("confDetail", "DoRefresh");
              });
            // Takes the server's side: it marks the conflict "H", saves it, then writes HostImage
            // or HostValue into the referenced record's column. It does this for every matching
            // row of the record when the conflict is record-level, or for this one row when it is
            // field-level.
            HostCommand = new Command<LOCAL_Conflicts>(async (conf) =>
              {
                  bool useCustom = false;
                  conf.ResolutionMethod = "H";
                  // As in LocalCommand, a failed save ends the command with no write to the
                  // referenced record.
                  if (!(await db.SaveAsync(conf)).result) return;
                  if (conf.Message != null) //was external conflict
                  {
                      // Unlike LocalCommand's record-level branch, this query also carries a null
                      // ResolutionMethod condition.
                      var tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string> { { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) }, { "ResolutionMethod", null } });
                      if (!tmpConflicts.db.TableExists(conf.TableName))
                      {
                          conf.TableName = "LocalCustomRecords";
                          useCustom = true;
                      }
                      if (!useCustom)
                      {
                          using (var customdb = new DatabaseIntegration<SLMobileDeviceIDOs>())
                          {
                              var ido = await customdb.GetRecordAsync(new Dictionary<string, string> { { "IdoName", Shared.ValueQuoted(conf.TableName) } });
                              if (ido != null && ido.ShownInBase == false)
                              {
                                  conf.TableName = "LocalCustomRecords";
                                  useCustom = true;
                              }
                          }
                      }
                      await tmpConflicts.refresh(false);
                      foreach (LOCAL_Conflicts tmpConf in tmpConflicts.Conflicts)
                      {
                          if (useCustom) tmpConf.TableName = "LocalCustomRecords";
                          // An image takes precedence: a row with HostImage writes the image and
                          // skips both value branches.
                          if (tmpConf.HostImage != null)
                          {
                              // Each write targets the row whose RowPointer equals the conflict's
                              // RefRowPointer, in the table the loop resolved above.
                              await tmpConflicts.db.UpdateRecordAsync(tmpConf.TableName, tmpConf.ColumnName, tmpConf.HostImage, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(tmpConf.RefRowPointer) } });
                          }
                          else if (tmpConf.ColumnType == "DateTime") //Value would have been saved as a string unless it was null
                          {
                              DateTime? dt = null;
                              try
                              {
                                  // HostValue holds a culture-formatted string. Parsing it back
                                  // lets the column receive a DateTime instead of text. A failed
                                  // parse is logged and the column is set to null.
                                  dt = DateTime.ParseExact(tmpConf.HostValue, string.Join(" ", CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern), CultureInfo.CurrentUICulture);
                              }
                              catch (Exception ex)
                              {
                                  Shared.WriteToLog(true, "HostCommand", ex.Message); } if (dt != null) { await tmpConflicts.db.UpdateRecordAsync(tmpConf.TableName, tmpConf.ColumnName, dt.Value, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(tmpConf.RefRowPointer) } });
                                  //format our date so we have a "standard" representation for all different cultures
                                  tmpConf.HostValue = dt.Value.ToString("yyyyMMdd HH:mm:ss.fff");
                              }
                              else await tmpConflicts.db.UpdateRecordAsync(tmpConf.TableName, tmpConf.ColumnName, null, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(tmpConf.RefRowPointer) } });
                              dt = null;
                          }
                          else await tmpConflicts.db.UpdateRecordAsync(tmpConf.TableName, tmpConf.ColumnName, tmpConf.HostValue, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(tmpConf.RefRowPointer) } });
                          tmpConf.ResolutionMethod = conf.ResolutionMethod;
                          // This save also persists the normalized HostValue and any redirected
                          // TableName on the conflict row.
                          await tmpConflicts.db.SaveAsync(tmpConf);
                      }
                      // The helper's db is disposed and its list dropped; the helper is not used
                      // again.
                      tmpConflicts.Cleanup();
                  }
                  else
                  {
                      // The field-level branch checks table existence through this instance's own
                      // db instead of a helper.
                      if (!db.TableExists(conf.TableName))
                      {
                          conf.TableName = "LocalCustomRecords";
                          useCustom = true;
                      }
                      if (!useCustom)
                      {
                          using (var customdb = new DatabaseIntegration<SLMobileDeviceIDOs>())
                          {
                              var ido = await customdb.GetRecordAsync(new Dictionary<string, string> { { "IdoName", Shared.ValueQuoted(conf.TableName) } });
                              if (ido != null && ido.ShownInBase == false)
                              {
                                  conf.TableName = "LocalCustomRecords";
                                  useCustom = true;
                              }
                          }
                      }
                      if (conf.HostImage != null)
                      {
                          await db.UpdateRecordAsync(conf.TableName, conf.ColumnName, conf.HostImage, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      }
                      else if (conf.ColumnType == "DateTime") //Value would have been saved as a string unless it was null
                      {
                          DateTime? dt = null;
                          try
                          {
                              dt = DateTime.ParseExact(conf.HostValue, string.Join(" ", CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern), CultureInfo.CurrentUICulture);
                          }
                          catch (Exception ex)
                          {
                              Shared.WriteToLog(true, "HostCommand", ex.Message); } if (dt != null)
                          {
                              await db.UpdateRecordAsync(conf.TableName, conf.ColumnName, dt.Value, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                              //format our date so we have a "standard" representation for all different cultures
                              conf.HostValue = dt.Value.ToString("yyyyMMdd HH:mm:ss.fff");
                              // Only the successful DateTime path saves conf a second time, to
                              // store the normalized HostValue and any redirected TableName. The
                              // image, string and null paths leave the row as saved first.
                              await db.SaveAsync(conf);
                          }
                          else await db.UpdateRecordAsync(conf.TableName, conf.ColumnName, null, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      }
                      else await db.UpdateRecordAsync(conf.TableName, conf.ColumnName, conf.HostValue, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      // After the write, the same single-row rule as LocalCommand applies: a lone
                      // remaining row for the record and header also gets "H".
                      var tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string> { { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) },
                                                                                                                   { "HeaderRowPointer", Shared.ValueQuoted(conf.HeaderRowPointer) },
                                                                                                                   { "ResolutionMethod", null } });
                      await tmpConflicts.refresh(false);
                      if (tmpConflicts.Conflicts.Count == 1)
                      {
                          var tmpConf = tmpConflicts.Conflicts[0];
                          tmpConf.ResolutionMethod = conf.ResolutionMethod;
                          await tmpConflicts.db.SaveAsync(tmpConf);
                      }
                      tmpConflicts.Cleanup();
                  }
                  await Shared.UploadData();
                  CollectionChanged?.Invoke(null, new EventArgs());
                  MessagingCenter.Send<string>("confDetail", "DoRefresh");
              });
            // Undoes local edits: it restores each stored original value from
            // LOCAL_ModifiedFields. When none are stored, it calls the two-argument
            // DeleteRecordAsync with the table name and RefRowPointer. It then deletes this
            // conflict and every conflict on the same RefRowPointer. It does not upload.
            RevertCommand = new Command<LOCAL_Conflicts>(async (conf) =>
              {
                  bool useCustom = false;

                  //Remove modified fields row if still there

                  using (var mfielddb = new DatabaseIntegration<LOCAL_ModifiedFields>())
                  {
                      // The two redirect cases act at different times. A missing table renames
                      // conf.TableName at once, so the lookup below uses LocalCustomRecords. A
                      // hidden IDO only sets useCustom, so the lookup still uses the IDO name.
                      if (!mfielddb.TableExists(conf.TableName))
                      {
                          conf.TableName = "LocalCustomRecords";
                          useCustom = true;
                      }
                      if (!useCustom)
                      {
                          using (var customdb = new DatabaseIntegration<SLMobileDeviceIDOs>())
                          {
                              var ido = await customdb.GetRecordAsync(new Dictionary<string, string> { { "IdoName", Shared.ValueQuoted(conf.TableName) } });
                              if (ido != null && ido.ShownInBase == false)
                              {
                                  useCustom = true;
                              }
                          }
                      }
                      var mfields = await mfielddb.GetRecordsAsync(new Dictionary<string, string> { { "TableName", Shared.ValueQuoted(conf.TableName) }, { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      // With no stored originals, there is nothing to restore column by column.
                      if (mfields.Count == 0)
                      {
                          await mfielddb.DeleteRecordAsync(conf.TableName, conf.RefRowPointer);
                      }
                      else
                      {
                          // For a hidden IDO the rename happens only here, after the lookup by IDO
                          // name, so the restores write into LocalCustomRecords.
                          if (useCustom) conf.TableName = "LocalCustomRecords";
                          foreach (LOCAL_ModifiedFields mfield in mfields)
                          {
                              // The original value goes back into the record's column first. The
                              // modified-field row is then deleted by its own RowPointer, so a
                              // repeated revert finds nothing left to restore.
                              await mfielddb.UpdateRecordAsync(conf.TableName, mfield.ColumnName, mfield.OrigValue, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                              await mfielddb.DeleteRecordAsync(mfield.RowPointer);
                          }
                      }
                  }
                  // This conflict is deleted first; the loop below removes every remaining
                  // conflict on the same record.
                  await db.DeleteRecordAsync(conf.RowPointer);

                  //See if we should be deleting other conflict rows (other conflicts on the same row)
                  var tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string> { { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                  await tmpConflicts.refresh(false);
                  foreach (var tmpConf in tmpConflicts.Conflicts)
                  {
                      // Called with the row's own RowPointer as the key, like the other clear loops.
                      await tmpConflicts.db.DeleteRecordAsync(tmpConf.RowPointer);
                  }
                  CollectionChanged?.Invoke(null, new EventArgs());
                  MessagingCenter.Send<string>("confDetail", "DoRefresh");
              });
            // Ignores its parameter. It deletes every conflict row matching IsInformational "1",
            // and rows with errors remain.
            ClearWarningsCommand = new Command<LOCAL_Conflicts>(async (conf) =>
              {
                  var tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string> { { "IsInformational", "1" } });
                  await tmpConflicts.refresh(false);
                  foreach (LOCAL_Conflicts tmpConf in tmpConflicts.Conflicts)
                  {
                      await tmpConflicts.db.DeleteRecordAsync(tmpConf.RowPointer);
                  }
                  CollectionChanged?.Invoke(null, new EventArgs());
                  MessagingCenter.Send<string>("confDetail", "DoRefresh");
              });
            // Ignores its parameter. The helper is built with a null filter, and each row its
            // refresh returns is deleted one at a time.
            ClearAllCommand = new Command<LOCAL_Conflicts>(async (conf) =>
              {
                  var tmpConflicts = new LocalConflictViewModel(null);
                  await tmpConflicts.refresh(false);
                  foreach (LOCAL_Conflicts tmpConf in tmpConflicts.Conflicts)
                  {
                      await tmpConflicts.db.DeleteRecordAsync(tmpConf.RowPointer);
                  }
                  CollectionChanged?.Invoke(null, new EventArgs());
                  MessagingCenter.Send<string>("confDetail", "DoRefresh");
              });
            // Dismisses a conflict without touching the referenced record. A record-level conflict
            // takes every row on the same RefRowPointer with it; a field-level one takes at most
            // one leftover row.
            ClearCommand = new Command<LOCAL_Conflicts>(async (conf) =>
              {
                  //delete all records with refrow and refheaderrow
                  if (conf.Message != null)
                  {
                      await db.DeleteRecordAsync(conf.RowPointer);
                      var tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string> { { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      await tmpConflicts.refresh(false);
                      foreach(var tmpConf in tmpConflicts.Conflicts)
                      {
                          await tmpConflicts.db.DeleteRecordAsync(tmpConf.RowPointer);
                      }
                  }
                  else
                  {
                      await db.DeleteRecordAsync(conf.RowPointer);
                      var tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string> { { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) },
                                                                                                                   { "HeaderRowPointer", Shared.ValueQuoted(conf.HeaderRowPointer) },
                                                                                                                   { "ResolutionMethod", null } });
                      await tmpConflicts.refresh(false);
                      // Example: if rows A and B still match after this one is deleted, the count
                      // is 2 and both stay. If only A matches, A is deleted too, through this
                      // instance's db.
                      if (tmpConflicts.Conflicts.Count == 1)
                      {
                          await db.DeleteRecordAsync(tmpConflicts.Conflicts[0].RowPointer);
                      }
                      //if more than 1 then no delete
                  }
                  CollectionChanged?.Invoke(null, new EventArgs());
                  MessagingCenter.Send<string>("confDetail", "DoRefresh");
              });
            // Opens an edit page for the record behind the conflict, chosen by TableName and
            // loaded by RowPointer equal to RefRowPointer. Nothing is pushed when no record is
            // found. Only FSPartnerLocs changes conflict rows, by running RevertCommand.
            CorrectCommand = new Command<LOCAL_Conflicts>(async (conf) =>
              {
                  //child page of appt or SRO with fields that exist update/Host removed (ex: HoldDate, UnitNumber, onsite/offsite/awaitingparts
                  if (conf.TableName == "FSSchedules")
                  {
                      // Appointments, service orders, incidents, partners and units are built
                      // through factories on the current MainPage, which must be a MenuDetailPage
                      // here. The first result becomes the current item.
                      var apptVM = await (Application.Current.MainPage as MenuDetailPage)
                              .appointmentViewModelFactory.Create(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      if (apptVM.Appointments.Count > 0)
                      {
                          apptVM.CurrentAppt = apptVM.Appointments[0];
                          await App.NavPage.PushAsync(new AppointmentDetail(apptVM));
                      }
                  }
                  else if (conf.TableName == "FSSROs")
                  {
                      var sroVM = await (Application.Current.MainPage as MenuDetailPage)
                              .serviceOrderViewModelFactory.Create(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      if (sroVM.SROs.Count > 0)
                      {
                          sroVM.CurrentSRO = sroVM.SROs[0];
                          await App.NavPage.PushAsync(new ServiceOrderDetail(sroVM));
                      }
                  }
                  else if (conf.TableName == "FSSROLines")
                  {
                      var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                      var soldb = new DatabaseIntegration<FSSROLines>();
                      var soln = await soldb.GetRecordAsync(reffilter);
                      if (soln != null)
                      {
                          var solVM = new ServiceOrderLineViewModel(reffilter)
                          {
                              CurrentLine = soln
                          };
                          await App.NavPage.PushAsync(new ServiceOrderLine(solVM));
                      }
                  }
                  else if (conf.TableName == "FSSROOpers")
                  {
                      var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                      var soodb = new DatabaseIntegration<FSSROOpers>();
                      var soon = await soodb.GetRecordAsync(reffilter);
                      if (soon != null)
                      {
                          // Operations are built from the loaded row's SroNum and SroLine, in
                          // addition to the RowPointer filter.
                          var sooVM = new ServiceOrderOperViewModel(reffilter, soon.SroNum, soon.SroLine)
                          {
                              CurrentOper = soon
                          };
                          await App.NavPage.PushAsync(new ServiceOrderOperation(sooVM));
                      }
                  }
                  else if (conf.TableName == "FSSROReasons")
                  {
                      var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                      var sordb = new DatabaseIntegration<FSSROReasons>();
                      var sorn = await sordb.GetRecordAsync(reffilter);
                      if (sorn != null)
                      {
                          var sorVM = new ServiceOrderReasonViewModel(sorn.SroNum, sorn.SroLine, sorn.SroOper)
                          {
                              CurrentReason = sorn
                          };
                          // This view model is set up with SetupAsync before its page is pushed,
                          // as incident reasons are below. The other line-level models in this
                          // command are not.
                          await sorVM.SetupAsync();
                          await App.NavPage.PushAsync(new ServiceOrderReason(sorVM));
                      }
                  }
                  else if (conf.TableName == "FSSROLabors")
                  {
                      var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                      var soldb = new DatabaseIntegration<FSSROLabors>();
                      var soln = await soldb.GetRecordAsync(reffilter);
                      if (soln != null)
                      {
                          // Labor is the only line-level model created through an async factory,
                          // with the row's SroNum, SroLine, SroOper and Type.
                          var solVM = await Factory.ServiceOrderLaborVMFactory.CreateAsync(reffilter, soln.SroNum, soln.SroLine, soln.SroOper, true, soln.Type, false);
                          solVM.CurrentTran = soln;
                          await App.NavPage.PushAsync(new ServiceOrderLabor(solVM));
                      }
                  }
                  else if (conf.TableName == "FSSROMiscs")
                  {
                      var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                      var soldb = new DatabaseIntegration<FSSROMiscs>();
                      var soln = await soldb.GetRecordAsync(reffilter);
                      if (soln != null)
                      {
                          var solVM = new ServiceOrderMiscViewModel(reffilter, soln.SroNum, soln.SroLine, soln.SroOper, true, soln.Type)
                          {
                              CurrentTran = soln
                          };
                          await App.NavPage.PushAsync(new ServiceOrderMisc(solVM));
                      }
                  }
                  else if (conf.TableName == "FSSROMatls")
                  {
                      var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                      var soldb = new DatabaseIntegration<FSSROMatls>();
                      var soln = await soldb.GetRecordAsync(reffilter);
                      if (soln != null)
                      {
                          var solVM = new ServiceOrderMatlViewModel(reffilter, soln.SroNum, soln.SroLine, soln.SroOper, true, soln.Type)
                          {
                              CurrentTran = soln
                          };
                          await App.NavPage.PushAsync(new ServiceOrderMatl(solVM));
                      }
                  }
                  else if (conf.TableName == "FSIncidents")
                  {
                      var incVM = await (Application.Current.MainPage as MenuDetailPage)
                              .incidentViewModelFactory.Create(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      if (incVM.Incidents.Count > 0)
                      {
                          incVM.CurrentIncident = incVM.Incidents[0];
                          await App.NavPage.PushAsync(new IncidentDetail(incVM));
                      }
                  }
                  else if (conf.TableName == "FSIncReasons")
                  {
                      var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                      var increadb = new DatabaseIntegration<FSIncReasons>();
                      var increa = await increadb.GetRecordAsync(reffilter);
                      if (increa != null)
                      {
                          var increaVM = new IncidentReasonViewModel(increa.IncNum)
                          {
                              CurrentReason = increa
                          };
                          await increaVM.SetupAsync();
                          await App.NavPage.PushAsync(new IncidentReason(increaVM));
                      }
                  }
                  else if (conf.TableName == "FSPartners")
                  {
                      var partVM = await (Application.Current.MainPage as MenuDetailPage)
                              .partnerViewModelFactory.Create(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      if (partVM.Partners.Count > 0)
                      {
                          partVM.CurrentPartner = partVM.Partners[0];
                          await App.NavPage.PushAsync(new PartnerDetail(partVM));
                      }
                  }
                  else if (conf.TableName == "FSPartnerLocs")
                  {
                      // Partner locations are reverted instead of opened. Execute starts the async
                      // revert and returns at its first await, so the notifications below can run
                      // before the revert finishes.
                      RevertCommand.Execute(conf);
                  }
                  else if (conf.TableName == "FSUnits")
                  {
                      var unitVM = await (Application.Current.MainPage as MenuDetailPage)
                              .unitViewModelFactory.Create(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                      if (unitVM.Units.Count > 0)
                      {
                          unitVM.CurrentUnit = unitVM.Units[0];
                          await App.NavPage.PushAsync(new UnitDetail(unitVM));
                      }
                  }
                  else if (conf.TableName == "SLObjectNotes")
                  {
                      var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                      var notedb = new DatabaseIntegration<SLObjectNotes>();
                      var note = await notedb.GetRecordAsync(reffilter);
                      if (note != null)
                      {
                          var noteVM = new ObjectNotesViewModel(reffilter, note.NhObjectName, note.RefRowPointer)
                          {
                              CurrentNote = note
                          };
                          await App.NavPage.PushAsync(new ObjectNoteDetail(noteVM));
                      }
                  }
                  else if (conf.TableName == "FSSROInspects")
                  {
                      var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                      var inspectdb = new DatabaseIntegration<FSSROInspects>();
                      var insp = await inspectdb.GetRecordAsync(reffilter);
                      if (insp != null)
                      {
                          var inspVM = new ServiceOrderInspectionViewModel(reffilter, insp.SroNum, insp.SroLine)
                          {
                              CurrentInspect = insp
                          };
                          await App.NavPage.PushAsync(new ServiceOrderInspections(inspVM));
                      }
                  }
                  else //Custom record
                  {
                      // Any other table name is looked up, synchronously, as an SLMobileDeviceIDOs
                      // entry. Its data row is read from LocalCustomRecords by the same
                      // RowPointer.
                      using (var customidodb = new DatabaseIntegration<SLMobileDeviceIDOs>())
                      {
                          var cust = customidodb.GetRecord(new Dictionary<string, string> { { "IdoName", Shared.ValueQuoted(conf.TableName) } });
                          if (cust != null)
                          {
                              var reffilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } };
                              var custdb = new DatabaseIntegration<LocalCustomRecords>();
                              var cr = await custdb.GetRecordAsync(reffilter);
                              if (cr != null)
                              {
                                  var custVM = new CustomViewModel(cust, true, reffilter)
                                  {
                                      CurrentRecord = cr
                                  };
                                  await App.NavPage.PushAsync(new CustomDetail(custVM));
                              }
                          }
                      }
                  }
                  // Runs once PushAsync completes, that is, after the page is shown and not when
                  // the user leaves it.
                  CollectionChanged?.Invoke(null, new EventArgs());
                  MessagingCenter.Send<string>("confDetail", "DoRefresh");
              });
            // Keeps the local value by writing it into the record again and storing the host value
            // as the original in LOCAL_ModifiedFields. It then flags the record IsUpdated and
            // uploads. Every matching row is marked "L", but only field-level rows are written
            // back.
            UpdateCommand = new Command<LOCAL_Conflicts>(async (conf) =>
              {
                  bool useCustom = false;
                  conf.ResolutionMethod = "L"; //Keep Local
                  DatabaseIntegration<LOCAL_ModifiedFields> mfields = new DatabaseIntegration<LOCAL_ModifiedFields>();
                  LocalConflictViewModel tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string> { { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) }, { "ResolutionMethod", null } });
                  // Uses the same redirect rules as the other commands. Here they decide where
                  // both the value writes and the IsUpdated flag go.
                  if (!tmpConflicts.db.TableExists(conf.TableName)) //The table exists in LocalCustomRecords but not a compound table
                  {
                      conf.TableName = "LocalCustomRecords";
                      useCustom = true;
                  }
                  if (!useCustom)
                  {
                      using (var customdb = new DatabaseIntegration<SLMobileDeviceIDOs>())
                      {
                          var ido = await customdb.GetRecordAsync(new Dictionary<string, string> { { "IdoName", Shared.ValueQuoted(conf.TableName) } });
                          if (ido != null && ido.ShownInBase == false)
                          {
                              conf.TableName = "LocalCustomRecords";
                              useCustom = true;
                          }
                      }
                  }
                  await tmpConflicts.refresh(false);
                  foreach (LOCAL_Conflicts tmpConf in tmpConflicts.Conflicts)
                  {
                      // A record-level row skips the write and the modified-field record. It only
                      // gets the resolution method below.
                      if (tmpConf.Message == null)
                      {
                          if (useCustom) tmpConf.TableName = "LocalCustomRecords";
                          // Uses the same order as HostCommand (image, then DateTime string, then
                          // plain string) but takes the local side.
                          if (tmpConf.LocalImage != null)
                          {
                              await tmpConflicts.db.UpdateRecordAsync(tmpConf.TableName, tmpConf.ColumnName, tmpConf.LocalImage, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(tmpConf.RefRowPointer) } });
                          }
                          else if (tmpConf.ColumnType == "DateTime") //Value would have been saved as a string unless it was null
                          {
                              DateTime? dt = null;
                              try
                              {
                                  // LocalValue is parsed with the UI culture's short date and long
                                  // time pattern. On failure the column is written as null, and
                                  // LocalValue keeps its original text.
                                  dt = DateTime.ParseExact(tmpConf.LocalValue, string.Join(" ", CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern), CultureInfo.CurrentUICulture);
                              }
                              catch (Exception ex)
                              {
                                  Shared.WriteToLog(true, "UpdateCommand", ex.Message); } if (dt != null)
                              {
                                  await tmpConflicts.db.UpdateRecordAsync(tmpConf.TableName, tmpConf.ColumnName, dt.Value, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(tmpConf.RefRowPointer) } });
                                  //format our date so we have a "standard" representation for all different cultures
                                  tmpConf.LocalValue = dt.Value.ToString("yyyyMMdd HH:mm:ss.fff");
                              }
                              else await tmpConflicts.db.UpdateRecordAsync(tmpConf.TableName, tmpConf.ColumnName, null, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(tmpConf.RefRowPointer) } });
                              dt = null;
                          }
                          else
                          {
                              await tmpConflicts.db.UpdateRecordAsync(tmpConf.TableName, tmpConf.ColumnName, tmpConf.LocalValue, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(tmpConf.RefRowPointer) } });
                          }
                          //build update so next save/sync we know what to put into the Changes collection
                          var mfield = new LOCAL_ModifiedFields()
                          {
                              RowPointer = Guid.NewGuid().ToString(),
                              TableName = tmpConf.TableName,
                              ColumnName = tmpConf.ColumnName,
                              RefRowPointer = tmpConf.RefRowPointer
                          };
                          // The host value becomes OrigValue, so a later RevertCommand restores
                          // the host's value. For DateTime columns, Convert.ToDateTime parses with
                          // the current culture, not the UI culture used above, and a null
                          // HostValue becomes DateTime.MinValue before Shared.JSONDate formats it.
                          if (tmpConf.ColumnType == "DateTime")
                          {
                              mfield.OrigValue = Shared.JSONDate(Convert.ToDateTime(tmpConf.HostValue));
                          }
                          else
                          {
                              // A null HostValue is kept as a null original value.
                              mfield.OrigValue = tmpConf.HostValue?.ToString();
                          }
                          await mfields.SaveAsync(mfield, mfield);
                      }
                      // Set on every returned row, record-level ones included, and saved through
                      // the helper.
                      tmpConf.ResolutionMethod = conf.ResolutionMethod;
                      await tmpConflicts.db.SaveAsync(tmpConf);
                  }
                  // The helper is released before the IsUpdated flag is written to conf.TableName,
                  // which is LocalCustomRecords when the record was redirected.
                  tmpConflicts.Cleanup();
                  //always be local version
                  await db.UpdateRecordAsync(conf.TableName, "IsUpdated", true, new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(conf.RefRowPointer) } });
                  await Shared.UploadData();
                  CollectionChanged?.Invoke(null, new EventArgs());
                  MessagingCenter.Send<string>("confDetail", "DoRefresh");
              });
        }
        /// <summary>
        /// Loads the filtered conflicts into a temporary list, computing ContainsError and
        /// HasChildren on the way, then swaps them into Conflicts. It returns false when a refresh
        /// is already running or the load throws. It returns true after Cleanup without loading
        /// anything.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                // After Cleanup both are null, so a late refresh does nothing and still reports
                // success.
                if (Conflicts == null || db == null) return true;
                //protect from orientation changed swiftly and pressing a swipe gesture
                if (InRefresh) return false;
                // Every exit after this point must clear InRefresh, including the catch and the
                // main-thread callback. Otherwise every later refresh would return false.
                InRefresh = true;
                var tmpConflicts = new ObservableCollection<LOCAL_Conflicts>();
                // The empty string and 0 are passed along with the sort clause; rows come back
                // ordered by TableName, then Reference, then ColumnName.
                var confs = await db.GetRecordsAsync(_filter, "", 0, "TableName,Reference,ColumnName ASC");
                ContainsError = false;
                foreach (LOCAL_Conflicts conf in confs)
                {
                    // One row with IsInformational false is enough to mark the whole list as
                    // holding an error.
                    if (conf.IsInformational == false) ContainsError = true;
                    using (var recdb = new DatabaseIntegration<LOCAL_Conflicts>())
                    {
                        // Runs one extra query per loaded row: HasChildren is true when any
                        // conflict with the same TableName and RefRowPointer matches the null
                        // Message condition. With 20 loaded rows, a refresh runs 21 queries.
                        recdb.AllRecords = await recdb.GetRecordsAsync(new Dictionary<string, string> { { "TableName", Shared.ValueQuoted(conf.TableName) }, { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) }, { "Message", null } });
                        if (recdb.AllRecords.Count > 0)
                            conf.HasChildren = true;
                        else
                            conf.HasChildren = false;
                    }
                    tmpConflicts.Add(conf);
                }

                // With HasUI, the swap is posted to the main thread and this method returns true
                // before the list changes. InRefresh stays set until that callback runs. Helpers
                // in the commands pass false so the list is filled before refresh returns.
                if (HasUI)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Conflicts?.Clear();
                        foreach (LOCAL_Conflicts conf in tmpConflicts)
                            Conflicts?.Add(conf);
                        NoRecords = Conflicts?.Count == 0;
                        InRefresh = false;
                    });
                }
                else
                {
                    Conflicts?.Clear();
                    foreach (LOCAL_Conflicts conf in tmpConflicts)
                        Conflicts?.Add(conf);
                    NoRecords = Conflicts?.Count == 0;
                    InRefresh = false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Logs the error and clears the flag so the next refresh can run. Conflicts keeps
                // whatever it held when the exception occurred.
                Shared.WriteToLog(true, "LocalConflictViewModel.Refresh", e.Message); InRefresh = false;
                return false;
            }
        }
        /// <summary>
        /// Disposes db and sets Conflicts to null, which raises a property change. After this,
        /// refresh returns true without querying.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            db.Dispose(true);
            Conflicts = null;
        }

        /// <summary>
        /// Empty override; calling it has no effect.
        /// </summary>
        public override void UIUpdate()
        {

        }
        /// <summary>
        /// Empty override; remapped keys are not applied to conflict rows here.
        /// </summary>
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {

        }
    }
}
