/*
 * Reads files for the shared code through IFileInput: either a named file in the app's personal
 * folder, or a file the user picks with the system document picker. PickFile resets the static
 * MainActivity.fileResult and cancel, then launches the picker. The async readers poll those two
 * values every 25 ms until a URI arrives or cancel is set, and then read through the
 * ContentResolver. Errors are logged, and the methods return null.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using ZenlaTix.Interfaces;
using Java.IO;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xamarin.Forms;
using ZenlaTix.DataAccess;
using ZenlaTix;
using Android.Graphics;

[assembly: Xamarin.Forms.Dependency(typeof(ZenlaTix.Droid.FileInput))]

namespace ZenlaTix.Droid
{
    public class FileInput : IFileInput
    {
        /// <summary>
        /// The flag is internal and static, so code elsewhere in the assembly can set it to end the
        /// polling loops without a picked file.
        /// </summary>
        internal static bool cancel;

        /// <summary>
        /// The file name is combined with the Personal special folder. Any read failure is logged,
        /// and the method returns null, not the exception.
        /// </summary>
        public string ReadFileText(string fileName)
        {
            string fileText;
            var documentsPath = System.Environment.GetFolderPath(LocalFolder);
            var localFilename = System.IO.Path.Combine(documentsPath, fileName);
            try
            {
                fileText = System.IO.File.ReadAllText(localFilename);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(false, "Android.ReadFile", ex.Message, true); return null;
            }
            return fileText;
        }

        /// <summary>
        /// A cancelled pick or an error both return null. On success each line gets a newline from
        /// AppendLine, so "a\r\nb" comes back as "a" and "b" joined by Environment.NewLine with one
        /// more at the end.
        /// </summary>
        public async Task<string> ReadFileTextAsync(List<string> fileTypes, List<string> mimeTypes)
        {
            string output = null;
            try
            {
                PickFile(fileTypes, mimeTypes);

                while(MainActivity.fileResult == null && !cancel)
                {
                    await Task.Delay(25);
                }

                if(MainActivity.fileResult != null)
                {
                    var stream = MainActivity.gContext.ContentResolver.OpenInputStream(MainActivity.fileResult);

                    var bufferedReader = new BufferedReader(new InputStreamReader(stream));
                    String line;
                    StringBuilder sb = new StringBuilder();
                    while ((line = bufferedReader.ReadLine()) != null)
                    {
                        sb.AppendLine(line);
                    }

                    stream.Close();
                                        
                    return sb.ToString();
                }
            }
            catch(Exception e)
            {
                Shared.WriteToLog(false, "Droid.ReadFileAsync", e.Message, true);
            }

            return output;
        }

        /// <summary>
        /// Returns null when the pick is cancelled, when the URI has no Path, or on error. The
        /// returned FileName is generated from the app name and the current tick count, not taken
        /// from the picked file.
        /// </summary>
        public async Task<FileInputResult> ReadFileAsync(List<string> fileTypes, List<string> mimeTypes)
        {
            try
            {
                PickFile(fileTypes, mimeTypes);

                while(MainActivity.fileResult == null && !cancel)
                {
                    await Task.Delay(25);
                }

                if(MainActivity.fileResult != null && MainActivity.fileResult.Path != null)
                {
                    Android.Webkit.MimeTypeMap map = Android.Webkit.MimeTypeMap.Singleton;
                    var stream = MainActivity.gContext.ContentResolver.OpenInputStream(MainActivity.fileResult);
                    
                    FileInputResult ret = new FileInputResult()
                    {
                        FileName = string.Format("{0}_{1}", AppResources.AppName, DateTime.Now.Ticks),
                        Path = MainActivity.fileResult.Path,
                        Extension = GetFileExtension(MainActivity.fileResult.Path)
                    };

                    // Content URIs often carry no dot in their path. In that case the extension
                    // comes from the resolver's MIME type through the Android MimeTypeMap.
                    if(string.IsNullOrEmpty(ret.Extension))
                    {
                        string type = MainActivity.gContext.ContentResolver.GetType(MainActivity.fileResult);

                        ret.Extension = map.GetExtensionFromMimeType(type);
                    }

                    // The whole stream is copied into memory, so Contents holds the complete file
                    // as a byte array.
                    using (MemoryStream memStream = new MemoryStream())
                    {
                        stream.CopyTo(memStream);
                        ret.Contents = memStream.ToArray();
                    }

                    stream.Close();

                    return ret;
                }
            }
            catch(Exception e)
            {
                Shared.WriteToLog(false, "Droid.ReadFileAsync", e.Message, true);
            }

            return null;
        }

        /// <summary>
        /// The result keeps the leading dot, so "/x/report.pdf" gives ".pdf". With no dot,
        /// LastIndexOf returns -1 and Substring throws. With a null path a NullReferenceException
        /// is thrown. Either exception is logged, and the method returns "". A dot in a folder name
        /// counts too, so "/a.b/file" gives ".b/file".
        /// </summary>
        public string GetFileExtension(string filePath)
        {
            string ret = "";
            try
            {
                ret = filePath.Substring(filePath.LastIndexOf("."));
            }
            catch(Exception ex)
            {
                Shared.WriteToLog(false, "Droid.GetFileExtension", ex.Message, true);
            }

            return ret;
        }
        
        void PickFile(List<string> fileTypes, List<string> mimeTypes = null)
        {
            // Clearing the shared result and the flag first keeps a URI or cancel left over from
            // an earlier pick from ending the new wait at once.
            MainActivity.fileResult = null;
            cancel = false;

            Intent intent = new Intent(Intent.ActionOpenDocument);
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);

            string[] mime = mimeTypes.ToArray();
            intent.SetType(mime.Length == 1 ? mime[0] : "*/*");
            intent.PutExtra(Intent.ExtraMimeTypes, mime);
            
            ((Activity)(MainActivity)MainActivity.gContext).StartActivityForResult(intent, 105);
        }

        /// <summary>
        /// The Personal special folder is used as the base directory for ReadFileText.
        /// </summary>
        System.Environment.SpecialFolder LocalFolder
        {
            get
            {
                return System.Environment.SpecialFolder.Personal;


            }
        }
    }
}
