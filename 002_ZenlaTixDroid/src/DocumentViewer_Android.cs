/*
 * Offers a local file to other apps through the Android share chooser, as the Xamarin.Forms
 * implementation of IDocumentViewer. The file is exposed through a FileProvider content URI, not
 * its raw path, and failures are logged rather than thrown.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.Content;
using System;
using System.IO;

[assembly: Xamarin.Forms.Dependency(typeof(ZenlaTix.Droid.DocumentViewer_Android))]

namespace ZenlaTix.Droid
{
    class DocumentViewer_Android: IDocumentViewer
    {
        public void ShowDocumentFile(string filePath, string mimeType)
        {
            try
            {
                Intent i = new Intent(Intent.ActionSend);
                i.SetType(mimeType);
                i.SetFlags(ActivityFlags.NewDocument | ActivityFlags.NewTask);

                Java.IO.File myFile = new Java.IO.File(filePath);
                myFile.SetReadable(true);

                // The authority is the package name plus ".fileprovider", so it must match the
                // provider declared in the app manifest or GetUriForFile throws.
                Android.Net.Uri uri = FileProvider.GetUriForFile(MainActivity.gContext, MainActivity.gContext.ApplicationContext.PackageName + ".fileprovider", myFile);

                i.PutExtra(Intent.ExtraStream, uri);

                i.SetFlags(ActivityFlags.GrantReadUriPermission);

                // The send intent is wrapped in a pick-activity chooser titled with
                // AppResources.sSelect. It starts with request code 20 on the shared MainActivity
                // context.
                Intent intent = new Intent();
                intent.SetAction(Intent.ActionPickActivity);
                intent.PutExtra(Intent.ExtraTitle, AppResources.sSelect);
                intent.PutExtra(Intent.ExtraIntent, i);
                ((Activity)(MainActivity)MainActivity.gContext).StartActivityForResult(intent, 20);
            }
            catch (Exception e)
            {
                Shared.WriteToLog(true, "DocumentViewer_Android.ShowDocumentFile", e.Message, true);
            }
        }
    }
}
