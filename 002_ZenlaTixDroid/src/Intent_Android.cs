/*
 * Implements the shared IIntent service on Android, and the Dependency attribute below registers
 * it with Xamarin.Forms. The calls cover maps, the dialer, email, opening files, photos, PDF
 * reports, sync, log files, notifications, device identity and text measuring. Most calls reach
 * the running app through MainActivity.gContext, and OpenFile, SaveFile and DoNotify cast it to
 * MainActivity. PDF reports and photos are stored the same way: a DocumentTypes lookup by
 * extension, then a DocumentObjectAndRefViews record saved through REST.DatabaseIntegration. A
 * successful save sends "UIUpdate" through MessagingCenter. Almost every method catches its own
 * exceptions, logs them through Shared.WriteToLog and returns a neutral value such as false, "" or
 * 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms;
using static Xamarin.Essentials.Permissions;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(ZenlaTix.Droid.Intent_Android))]

namespace ZenlaTix.Droid
{
    /// <summary>
    /// Resolved through DependencyService, so shared code calls it with no Android types. It
    /// derives from Activity, but its methods use MainActivity.gContext as their context and never
    /// use this instance as one.
    /// </summary>
    public class Intent_Android : Android.App.Activity, IIntent
    {
        /// <summary>
        /// Set while DoCamera is running, so a call that comes in during a pick or capture returns
        /// true at once.
        /// </summary>
        bool _loaded = false;

        #region Mapping
        /// <summary>
        /// Returns true once the maps app has been asked to open, and false after logging any
        /// failure.
        /// </summary>
        public async Task<bool> DoMapping(string name, string addr, string city, string state, string zip, double latitude = 0, double longitude = 0)
        {
            try
            {
                // Both coordinates at zero means none were given, so the address fields become a
                // Placemark. A real location at exactly 0,0 would also take the address path.
                if (latitude == 0 && longitude == 0)
                    await Xamarin.Essentials.Map.OpenAsync(new Placemark { PostalCode = zip, FeatureName = name, Thoroughfare = addr, Locality = city, AdminArea = state }, new MapLaunchOptions { Name = name });
                else
                    await Xamarin.Essentials.Map.OpenAsync(new Location { Latitude = latitude, Longitude = longitude }, new MapLaunchOptions { Name = name });

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Android.DoMapping", ex.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Writes the bytes to the app's Personal folder and lets another app show them through a
        /// FileProvider URI. It is async void, so callers cannot await it or see a failure, and
        /// errors are only logged.
        /// </summary>
        public async void OpenFile(string filename, byte[] file, string mediaType)
        {
            try
            {
                // If read permission is still refused after asking, the method returns quietly
                // without writing anything.
                if (await CheckStatusAsync<StorageRead>() != PermissionStatus.Granted)
                {
                    if (await RequestAsync<StorageRead>() != PermissionStatus.Granted)
                        return;
                }

                string root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                // A file already present under the same name is overwritten.
                string filepath = root + "/" + filename;
                File.WriteAllBytes(filepath, file);
                Java.IO.File openFile = new Java.IO.File(filepath);
                openFile.SetReadable(true);
                // The authority is the package name plus ".fileprovider", so it must match the
                // provider declared in the manifest or GetUriForFile throws.
                Android.Net.Uri uri = AndroidX.Core.Content.FileProvider.GetUriForFile(MainActivity.gContext, MainActivity.gContext.ApplicationContext.PackageName + ".fileprovider", openFile);
                Android.Content.Intent openIntent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                openIntent.SetDataAndType(uri, mediaType);
                // GrantReadUriPermission lets the viewer read the content URI. NewTask is needed
                // to start an activity from a context that may not be an activity.
                openIntent.SetFlags(
                    ActivityFlags.NewDocument |
                    ActivityFlags.NewTask |
                    ActivityFlags.GrantReadUriPermission);
                ((MainActivity)MainActivity.gContext).lastOpenFile = filepath;
                // The path was stored on MainActivity just before this, so it stays known after
                // control passes to the viewer app.
                MainActivity.gContext.StartActivity(openIntent);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "OpenFile", ex.Message, true);
            }
        }
        /// <summary>
        /// Returns false after showing a toast for an empty number or a device with no dialer.
        /// Returns true once the dialer has been opened, which does not mean a call was placed.
        /// </summary>
        public bool DoCall(string number)
        {
            try
            {
                if (string.IsNullOrEmpty(number))
                {
                    Shared.DoToast("Please enter a valid number.");
                    return false;
                }

                // Only parentheses, dashes and spaces are removed, so "(555) 123-4567" becomes
                // "5551234567". Dots, plus signs and letters are passed on unchanged.
                number = number.Replace("(", "");
                number = number.Replace(")", "");
                number = number.Replace("-", "");
                number = number.Replace(" ", "");
                PhoneDialer.Open(number);
                return true;
            }
            catch (FeatureNotSupportedException)
            {
                Shared.DoToast("Phone calls not supported on this device.");
                return false;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Android.DoCall", ex.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Removes a trailing extension, ignoring case, and works whether or not the extension has
        /// a leading dot. For example, "Report.PDF" with ".pdf" gives "Report". A name with no dot,
        /// or with a different ending, comes back unchanged, and any exception also returns the
        /// input.
        /// </summary>
        private string TrimExtension(string filename, string extension)
        {
            try
            {
                if (!filename.Contains("."))
                    return filename;
                if (!extension.StartsWith("."))
                    extension = "." + extension;
                if (filename.ToLower().EndsWith(extension.ToLower()))
                    return filename.Substring(0, filename.Length - extension.Length);
                return filename;
            }
            catch (Exception)
            {
                return filename;
            }
        }
        /// <summary>
        /// Draws a list of ReportObjects into a Letter-size PDF, then may attach it to a record,
        /// preview it, or both. Entries are read in order, and column positions set by a header
        /// entry stay in effect for the value entries after it. It is async void, so callers get no
        /// completion signal.
        /// </summary>
        public async void WritePdf(List<ReportObjects> rpt, bool autoAttach, bool preview, string fileName, string TableName, string RowPointer)
        {
            try
            {
                Android.Graphics.Pdf.PdfDocument pdf = new Android.Graphics.Pdf.PdfDocument();
                // 612 by 792 points is 8.5 by 11 inches at 72 points per inch.
                Android.Graphics.Pdf.PdfDocument.PageInfo pageInfo = new Android.Graphics.Pdf.PdfDocument.PageInfo.Builder(612, 792, 1).Create();
                Android.Graphics.Paint paint = new Android.Graphics.Paint();
                // Keeps the default flags so non-bold entries can switch back after a bold entry
                // has set FakeBoldText.
                Android.Graphics.PaintFlags flags = paint.Flags;
                MemoryStream mem = null;
                // Starting x positions for columns one to four. A columnHeaders entry replaces
                // them, and value entries with columnIndex 1 to 4 draw from them.
                float colOneMax = 50, colTwoMax = 100, colThreeMax = 150, colFourMax = 200;

                Android.Graphics.Pdf.PdfDocument.Page page = null;
                string works = "";
                Android.Graphics.Rect r = new Android.Graphics.Rect();

                paint.Color = Android.Graphics.Color.Black;
                paint.TextSize = 10;

                if (rpt != null && rpt.Count > 0)
                {
                    foreach (ReportObjects ro in rpt)
                    {
                        // page starts as null, so the first entry must have newPage set, or
                        // drawing on it throws and the catch block only logs it.
                        if (ro.newPage)
                        {
                            if (page != null)
                                pdf.FinishPage(page);
                            page = pdf.StartPage(pageInfo);
                        }

                        // Size, weight and alignment are set again for every entry, so no style
                        // carries over from the previous one.
                        paint.TextSize = ro.textSize;

                        if (ro.bold)
                            paint.Flags = Android.Graphics.PaintFlags.FakeBoldText;
                        else
                            paint.Flags = flags;

                        if (ro.textAlign == "R")
                            paint.TextAlign = Android.Graphics.Paint.Align.Right;
                        else if (ro.textAlign == "C")
                            paint.TextAlign = Android.Graphics.Paint.Align.Center;
                        else
                            paint.TextAlign = Android.Graphics.Paint.Align.Left;

                        #region Draw Text
                        // Each entry draws one kind of thing, checked in this order: an image, a
                        // header row, a horizontal line, then a text value.
                        if (ro.img != null)
                        {
                            Android.Graphics.Bitmap bitmap = Android.Graphics.BitmapFactory.DecodeByteArray(ro.img, 0, ro.img.Length);

                            if (ro.scaleImg && ro.maxWidth != 0)
                            {
                                // The canvas matrix is scaled, which also scales the position.
                                // Multiplying indent and line by iterativeFactor, the inverse of
                                // scalingFactor, brings the image back to its intended top-left
                                // point.
                                float scalingFactor = ro.maxWidth / bitmap.Width;
                                float iterativeFactor = (float)bitmap.Width / (bitmap.Width * scalingFactor);
                                Android.Graphics.Matrix matrix = new Android.Graphics.Matrix();
                                matrix.SetScale(scalingFactor, scalingFactor);
                                Android.Graphics.Matrix currentMatrix = page.Canvas.Matrix;
                                page.Canvas.Matrix = matrix;
                                page.Canvas.DrawBitmap(bitmap, ro.indent * iterativeFactor, ro.line * iterativeFactor, paint);
                                // The saved matrix is put back so later text and lines are drawn
                                // unscaled.
                                page.Canvas.Matrix = currentMatrix;
                            }
                            else if (ro.scaleImg)
                            {
                                Android.Graphics.Matrix matrix = new Android.Graphics.Matrix();
                                // Scales the image to 20 percent, and multiplies the position by 5
                                // to cancel that scale. For example, indent 100 is drawn at 500,
                                // which lands at 100 on the page.
                                matrix.SetScale(20f / 100, 20f / 100);
                                Android.Graphics.Matrix currentMatrix = page.Canvas.Matrix;
                                page.Canvas.Matrix = matrix;
                                page.Canvas.DrawBitmap(bitmap, ro.indent * 5, ro.line * 5, paint);
                                page.Canvas.Matrix = currentMatrix;
                            }
                            else
                                page.Canvas.DrawBitmap(bitmap, ro.indent, ro.line, paint);
                        }
                        else if (ro.columnHeaders != null)
                        {
                            if (ro.columnHeaders.Length > 0)
                            {
                                // The first header sits at the entry's indent, and that indent
                                // becomes the start of column one.
                                works = ro.columnHeaders[0];
                                page.Canvas.DrawText(works, ro.indent, ro.line, paint);
                                colOneMax = ro.indent;
                            }
                            if (ro.columnHeaders.Length > 1)
                            {
                                // A column's width comes from the matching columnOffsets sample
                                // text if there is one, otherwise from the previous header's text.
                                // The next column starts 10 units past it. For example, column one
                                // at 50 with a 40-wide sample puts column two at 100.
                                if ((ro.columnOffsets != null) && (ro.columnOffsets.Length > 0))
                                    paint.GetTextBounds(ro.columnOffsets[0], 0, ro.columnOffsets[0].Length, r);
                                else
                                    paint.GetTextBounds(works, 0, works.Length, r);
                                colTwoMax = colOneMax + r.Width() + 10;
                                works = ro.columnHeaders[1];
                                page.Canvas.DrawText(works, colTwoMax, ro.line, paint);
                            }
                            if (ro.columnHeaders.Length > 2)
                            {
                                if ((ro.columnOffsets != null) && (ro.columnOffsets.Length > 1))
                                    paint.GetTextBounds(ro.columnOffsets[1], 0, ro.columnOffsets[1].Length, r);
                                else
                                    paint.GetTextBounds(works, 0, works.Length, r);
                                colThreeMax = colTwoMax + r.Width() + 10;
                                works = ro.columnHeaders[2];
                                page.Canvas.DrawText(works, colThreeMax, ro.line, paint);
                            }
                            if (ro.columnHeaders.Length > 3)
                            {
                                if ((ro.columnOffsets != null) && (ro.columnOffsets.Length > 2))
                                    paint.GetTextBounds(ro.columnOffsets[2], 0, ro.columnOffsets[2].Length, r);
                                else
                                    paint.GetTextBounds(works, 0, works.Length, r);
                                colFourMax = colThreeMax + r.Width() + 10;
                                works = ro.columnHeaders[3];
                                page.Canvas.DrawText(works, colFourMax, ro.line, paint);
                            }
                        }
                        else if (ro.lineLength > 0)
                        {
                            // Draws a horizontal line at height line, from indent to indent plus
                            // lineLength.
                            page.Canvas.DrawLine(ro.indent, ro.line, ro.indent + ro.lineLength, ro.line, paint);
                        }
                        else if (ro.value != null)
                        {
                            // A columnIndex from 1 to 4 measures indent from the start of that
                            // column instead of from the page edge.
                            if (ro.columnIndex == 1)
                                page.Canvas.DrawText(ro.value, colOneMax + ro.indent, ro.line, paint);
                            else if (ro.columnIndex == 2)
                                page.Canvas.DrawText(ro.value, colTwoMax + ro.indent, ro.line, paint);
                            else if (ro.columnIndex == 3)
                                page.Canvas.DrawText(ro.value, colThreeMax + ro.indent, ro.line, paint);
                            else if (ro.columnIndex == 4)
                                page.Canvas.DrawText(ro.value, colFourMax + ro.indent, ro.line, paint);
                            else
                            {
                                if (ro.offsetString != null)
                                {
                                    // Moves the text right by the width of offsetString plus 5,
                                    // and writes that value back to ro.offset, changing the
                                    // caller's object.
                                    paint.GetTextBounds(ro.offsetString, 0, ro.offsetString.Length, r);
                                    ro.offset = r.Width() + 5;
                                }
                                page.Canvas.DrawText(ro.value, ro.indent + ro.offset, ro.line, paint);
                            }
                        }
                        #endregion
                    }

                    // The last open page must be finished before WriteTo, or it would be left out
                    // of the output.
                    pdf.FinishPage(page);
                    mem = new MemoryStream();
                    pdf.WriteTo(mem);
                    pdf.Close();
                }
                else
                    DoNotify(AppResources.AppName, "Invalid");

                // mem stays null when the report list is null or empty, so no attachment or
                // preview happens after the "Invalid" notification.
                if ((mem != null) && mem.Length > 0)
                {
                    if (autoAttach)
                    {
                        // The values are already in single quotes, which suggests they go into a
                        // query filter. The first matching document type supplies DocumentType and
                        // MediaType.
                        Dictionary<string, string> filters = new Dictionary<string, string>
                    {
                        { "DocumentExtension", "'pdf'" },
                        { "StorageMethod", "'D'" },
                    };

                        using (var docs = new REST.DatabaseIntegration<DocumentTypes>(filters, true))
                        {
                            docs.AllRecords = await docs.GetRecordsAsync(filters, "", 0, "");
                            if (docs.AllRecords.Count == 0)
                            {
                                Shared.DoToast("No Document Type found for pdf.");
                                // This return also skips the preview, so when no pdf document type
                                // exists the user sees only the toast.
                                return;
                            }

                            using (var records = new REST.DatabaseIntegration<DocumentObjectAndRefViews>())
                            {
                                // A new GUID RowPointer makes every save a new document row linked
                                // to TableName and RowPointer. The name is stored without its .pdf
                                // ending because the extension goes in its own field.
                                DocumentObjectAndRefViews drd = new DocumentObjectAndRefViews
                                {
                                    RowPointer = Guid.NewGuid().ToString(),
                                    StorageMethod = "D",
                                    DocumentName = TrimExtension(fileName, ".pdf"),
                                    DocumentExtension = "pdf",
                                    DocumentObject = mem.ToArray(),
                                    DocumentType = docs.AllRecords[0].DocumentType,
                                    MediaType = docs.AllRecords[0].MediaType,
                                    TableName = TableName,
                                    TableRowPointer = RowPointer
                                };
                                var res = await records.SaveAsync(drd, drd, false, true, false, false);
                                if (res.result)
                                    MessagingCenter.Send("", "UIUpdate");
                            }
                        }
                    }

                    if (preview)
                        OpenFile(fileName, mem.ToArray(), "application/pdf");
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Android.DoCall", ex.Message, true);
            }
        }
        /// <summary>
        /// Opens the system mail composer with an HTML body. Attachments are file paths, and a null
        /// list means none. A null recipient array makes ToList throw, and that error is only
        /// logged.
        /// </summary>
        public async void DoEmail(string[] email, string subject, string body, string[] attachments)
        {
            try
            {
                var message = new EmailMessage
                {
                    Subject = subject,
                    Body = body,
                    To = email.ToList(),
                    BodyFormat = EmailBodyFormat.Html
                };

                if (attachments != null)
                {
                    foreach (String s in attachments)
                    {
                        message.Attachments.Add(new EmailAttachment(s));
                    }
                }
                await Xamarin.Essentials.Email.ComposeAsync(message);
            }
            catch (FeatureNotSupportedException)
            {
                Shared.DoToast("E-Mail is not supported on this device.");
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Android.DoEmail", ex.Message, true);
            }
        }
        #endregion

        /// <summary>
        /// With UseCamera false it picks an existing photo. With it true it captures a new one if
        /// capture is supported, otherwise it shows a toast and returns true. The result is
        /// SavePhoto's outcome, and a cancelled pick returns false.
        /// </summary>
        public async Task<bool> DoCamera(string TableName, string RowPointer, bool UseCamera)
        {
            try
            {
                if (_loaded)
                    return true;

                _loaded = true;
                FileResult photo = null;
                // Site-local time is used to build the capture file name.
                var time = await GetTime();

                if (!UseCamera)
                {
                    photo = await MediaPicker.PickPhotoAsync();
                    // A cancelled pick returns null, so photo?.FileName passes null, and SavePhoto
                    // returns false before using it.
                    return await SavePhoto(photo, photo?.FileName, TableName, RowPointer);
                }
                if (UseCamera && MediaPicker.IsCaptureSupported)
                {
                    string nameConstruct = "SyteLine_Service";
                    // The title is "SyteLine_Service" plus the year, month, day, hour, minute and
                    // second joined with underscores, followed by ".jpg". The parts are not
                    // zero-padded, so a single-digit month shows as one digit.
                    var options = new MediaPickerOptions
                    {
                        Title = nameConstruct + "_" + time.Year + "_" + time.Month + "_" + time.Day + "_" + time.Hour + "_" + time.Minute + "_" + time.Second + ".jpg"
                    };

                    photo = await MediaPicker.CapturePhotoAsync(options);
                    return await SavePhoto(photo, options.Title, TableName, RowPointer);

                }
                // Reached only when UseCamera is set and the device cannot capture.
                if (UseCamera)
                    Shared.DoToast("Camera is not supported on this device.");
                else
                    Shared.DoToast("Photos are not supported on this device.");

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Android.DoCamera", ex.Message, true);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early return above, and clears the flag.
                _loaded = false;
            }
        }
        /// <summary>
        /// Stores the picked or captured file as a document record, then deletes the local file. It
        /// returns false for a null or missing file or an unknown extension, and otherwise returns
        /// the save result. Unlike the other methods it has no catch, so errors pass up to
        /// DoCamera.
        /// </summary>
        private async Task<bool> SavePhoto(FileResult file, string filename, string TableName, string RowPointer)
        {
            if (file == null)
                return false;

            FileInfo info = new FileInfo(file.FullPath);
            if (!info.Exists)
                return false;
            Dictionary<string, string> filters = new Dictionary<string, string>
            {
                { "DocumentExtension", Shared.ValueQuoted(info.Extension.TrimStart(".".ToCharArray())) },
                { "StorageMethod", "'D'" },
            };

            using (var docs = new REST.DatabaseIntegration<DocumentTypes>(filters, true))
            {
                docs.AllRecords = await docs.GetRecordsAsync(filters, "", 0, "");
                if (docs.AllRecords.Count == 0)
                {
                    Shared.DoToast("No Document Type found for selected file type.");
                    // The file is deleted even when no document type matches, so an unsupported
                    // pick is not left in the cache.
                    File.Delete(file.FullPath);
                    return false;
                }

                using (var records = new REST.DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    DocumentObjectAndRefViews drd = new DocumentObjectAndRefViews
                    {
                        RowPointer = Guid.NewGuid().ToString(),
                        StorageMethod = "D",
                        DocumentName = TrimExtension(filename, info.Extension),
                        DocumentExtension = info.Extension.TrimStart(".".ToCharArray()),
                        DocumentObject = File.ReadAllBytes(file.FullPath),
                        DocumentType = docs.AllRecords[0].DocumentType,
                        MediaType = docs.AllRecords[0].MediaType,
                        TableName = TableName,
                        TableRowPointer = RowPointer
                    };
                    var res = await records.SaveAsync(drd, drd, false, true, false, false);
                    if (res.result)
                        MessagingCenter.Send("", "UIUpdate");
                    File.Delete(file.FullPath);
                    return res.result;
                }
            }
        }

        #region Device Information

        /// <summary>
        /// Returns the current time in the site's time zone. It falls back to device local time
        /// when settings are absent, no site row exists, or the zone cannot be converted.
        /// </summary>
        public async Task<DateTime> GetTime()
        {
            string TimeZone = null;
            if (Shared.LocalSettings != null)
            {
                // The first site row's zone and site code are stored on Shared, so only the first
                // call that finds a site queries the database.
                if (Shared.SiteTimeZone == null)
                {
                    using (var SitesDB = new REST.DatabaseIntegration<ZenlaTix.SLSites>(false))
                    {
                        SitesDB.AllRecords = await SitesDB.GetRecordsAsync(null, "", 0, "");
                        if ((SitesDB != null) && (SitesDB.AllRecords != null) && (SitesDB.AllRecords.Count > 0))
                        {
                            TimeZone = SitesDB.AllRecords[0].TimeZone;
                            Shared.SiteTimeZone = TimeZone;
                            Shared.Site = SitesDB.AllRecords[0].Site;
                        }
                    }
                }
                else
                    TimeZone = Shared.SiteTimeZone;
            }
            if (TimeZone == null)
                return DateTime.Now;

            try
            {
                // The stored zone is a Windows id, so TimeZoneConverter maps it to an IANA id,
                // which Android's time zone database uses.
                TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneConverter.TZConvert.WindowsToIana(TimeZone));
                return TimeZoneInfo.ConvertTime(DateTime.Now.ToLocalTime(), tz);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Android.GetTime", ex.Message, false);
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Builds a UUID from hash codes of hardware build strings and the serial. Any failure,
        /// such as a refused serial read, is logged and returns "".
        /// </summary>
        public string GetDeviceID()
        {
            try
            {
                string m_szDevIDShort;

                // Adds seven digits after "35". Each digit is the length of one Build string
                // modulo 10, so a 7-character Board adds 7, giving a 9-character string.
                m_szDevIDShort = "35" + //we make this look like a valid IMEI
                    Build.Board.Length % 10 +
                    Build.Brand.Length % 10 +
                    Build.SupportedAbis[0].Length % 10 +
                    Build.Device.Length % 10 +
                    Build.Manufacturer.Length % 10 +
                    Build.Model.Length % 10 +
                    Build.Product.Length % 10;

                var deviceUuid = new Java.Util.UUID(m_szDevIDShort.GetHashCode(), Build.GetSerial().GetHashCode());
                return deviceUuid.ToString();
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(false, "Android.GetDeviceID", ex.Message, false);
                return "";
            }
        }
        /// <summary>
        /// Returns the user-set name from the global "device_name" setting, or "" when it is unset
        /// or cannot be read.
        /// </summary>
        public string GetDeviceName()
        {
            try
            {
                string d_name = "";
                d_name = Android.Provider.Settings.Global.GetString(MainActivity.gContext.ContentResolver, "device_name");
                if (d_name == null)
                    d_name = "";
                return d_name;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Android.GetDeviceName", ex.Message, false);
                return "";
            }
        }

        #endregion

        /// <summary>
        /// Uploads first, and downloads only if the upload succeeded and uploadOnly is false. The
        /// result is false as soon as either step fails.
        /// </summary>
        public async Task<bool> DoSync(bool skipCheck = false, bool uploadOnly = false)
        {
            try
            {
                bool result = await Shared.UploadData();
                if (!result || uploadOnly)
                    return result;

                result = await Shared.DownloadData(skipCheck, false);

                return result;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Intent.DoSync", ex.Message, true);
                return false;
            }
        }

        public void MainPartnerChanged()
        {
            MainActivity.SetupProvider();
        }

        /// <summary>
        /// Writes text to a file in the Personal folder and returns its full path, or "" when there
        /// is no context or the write fails. append decides whether an existing file is added to or
        /// replaced.
        /// </summary>
        public async Task<string> SaveFile(string contents, string name, bool append)
        {
            try
            {
                if (MainActivity.gContext == null)
                    return "";

                string root = "";
                root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                // Colons are removed from the name, so a name built from a time such as "10:30"
                // becomes "1030".
                name = name.Replace(":", "");
                string filename = System.IO.Path.Combine(root, name);
                ((MainActivity)MainActivity.gContext).lastLogFile = filename;
                using (var writer = new System.IO.StreamWriter(filename, append: append))
                {
                    // Every line is followed by an extra blank line, so the file is double-spaced
                    // compared with contents.
                    string[] lines = contents.Split('\n');
                    foreach (string s in lines)
                    {
                        await writer.WriteLineAsync(s);
                        await writer.WriteLineAsync();
                    }
                }
                return filename;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Android.SaveFile", ex.Message, true);
                return "";
            }
        }

        #region Notifications
        /// <summary>
        /// Shows a notification through MainActivity's notificationHelper. Tapping it brings
        /// MainActivity to the front. Nothing is shown if the helper returns no builder.
        /// </summary>
        public void DoNotify(string title, string description)
        {
            try
            {
                Android.App.Notification.Builder builder = null;
                builder = ((MainActivity)MainActivity.gContext).notificationHelper.GetNotification1(title, description);
                if (builder != null)
                {
                    Intent notificationIntent = new Intent(MainActivity.gContext, typeof(MainActivity));
                    notificationIntent.SetAction("ACTION_MAIN");
                    notificationIntent.SetFlags(ActivityFlags.BroughtToFront);
                    // Android 12 and later require an explicit mutability flag. UpdateCurrent lets
                    // a later notification reuse this PendingIntent, which has request code 0.
                    Android.App.PendingIntent pendingIntent = Android.App.PendingIntent.GetActivity(MainActivity.gContext, 0, notificationIntent, Android.App.PendingIntentFlags.UpdateCurrent | Android.App.PendingIntentFlags.Immutable);
                    builder.SetContentIntent(pendingIntent);
                    ((MainActivity)MainActivity.gContext).notificationHelper.Notify(1000, builder);
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Android DoNotify", ex.Message, true);
            }
        }
        #endregion

        /// <summary>
        /// Measures the tight bounding-box width of input at the given size and weight with an
        /// Android Paint. Returns 0 on any failure, including null input.
        /// </summary>
        public float GetStringWidth(string input, int textSize, bool bold)
        {
            try
            {
                Android.Graphics.Paint paint = new Android.Graphics.Paint();
                Android.Graphics.Rect r = new Android.Graphics.Rect();
                paint.TextSize = textSize;
                if (bold)
                    paint.Flags = Android.Graphics.PaintFlags.FakeBoldText;
                paint.GetTextBounds(input, 0, input.Length, r);
                return (r.Width());
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "GetStringWidth", ex.Message, true);
                return 0;
            }
        }
        /// <summary>
        /// Returns the first piece of input that fits within maxwidth and leaves the rest in input
        /// through ref. A caller can loop until input is empty, getting one line per call.
        /// </summary>
        public string SplitStringByWidth(ref string input, float maxwidth, int textSize, bool bold)
        {
            try
            {
                string orig = input;
                Android.Graphics.Paint paint = new Android.Graphics.Paint();
                Android.Graphics.PaintFlags flags = paint.Flags;
                string output = "";
                Android.Graphics.Rect r = new Android.Graphics.Rect();
                paint.TextSize = textSize;

                if (bold)
                    paint.Flags = Android.Graphics.PaintFlags.FakeBoldText;
                else
                    paint.Flags = flags;
                paint.GetTextBounds(input, 0, input.Length, r);
                int width = r.Width();

                // When there is a line break, the first line is returned as it is if it fits, and
                // input keeps the text after the break. The +1 skips the single newline character
                // that Android uses.
                if (input.Contains(System.Environment.NewLine))
                {
                    output = input.Substring(0, input.IndexOf(System.Environment.NewLine));
                    paint.GetTextBounds(output, 0, output.Length, r);
                    if (r.Width() <= maxwidth)
                    {
                        input = input.Substring(input.IndexOf(System.Environment.NewLine) + 1, input.Length - input.IndexOf(System.Environment.NewLine) - 1);
                    }
                    else
                    {
                        // Too wide: the cut is estimated in proportion to width, using the whole
                        // input's measured width, with maxwidth/width times the length.
                        float scaleWidth = maxwidth / width;
                        float maxChars = input.Length * scaleWidth;
                        output = input.Substring(0, (int)maxChars);
                        input = input.Substring((int)maxChars, input.Length - (int)maxChars);
                        if (!output.EndsWith(" ") && !input.StartsWith(" "))
                        {
                            if (output.LastIndexOf(" ") >= 0)
                            {
                                string endStr = output.Substring(output.LastIndexOf(" "));
                                output = output.Substring(0, output.LastIndexOf(" "));
                                input = endStr + input;
                            }
                        }
                        input = input.Trim();
                    }
                }
                else
                {
                    if (width <= maxwidth)
                    {
                        output = input;
                        input = "";
                    }
                    else
                    {
                        // Estimates the number of characters that fit by proportion. For example,
                        // a 60-character input that is 300 wide with maxwidth 200 keeps 40
                        // characters.
                        float scaleWidth = maxwidth / width;
                        float maxChars = input.Length * scaleWidth;
                        output = input.Substring(0, (int)maxChars);
                        input = input.Substring((int)maxChars, input.Length - (int)maxChars);
                        // If the cut falls inside a word, it moves back to the last space. For
                        // "hello world foo" cut at 8, "hello wo" becomes "hello" and the rest
                        // becomes "world foo" after Trim. A word with no earlier space stays split
                        // mid-word.
                        if (!output.EndsWith(" ") && !input.StartsWith(" "))
                        {
                            if (output.LastIndexOf(" ") >= 0)
                            {
                                string endStr = output.Substring(output.LastIndexOf(" "));
                                output = output.Substring(0, output.LastIndexOf(" "));
                                input = endStr + input;
                            }
                        }
                        input = input.Trim();
                    }
                }
                // If nothing was removed, input is cleared so a calling loop cannot repeat the
                // same text forever.
                if (orig == input)
                    input = "";
                return (output);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "SplitStringByWidth", ex.Message, true);
                // On failure input is cleared and "" is returned, which ends any calling loop.
                input = "";
                return input;
            }
        }
    }
}
