// Stand-in for Xamarin.Essentials MediaPicker: the camera and the photo gallery of the stand-in
// device hold one picture, the image file that ZENLATIX_PHOTO names. Like the device, a pick or
// capture hands back a copy in the app's own folder, which the caller may delete.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class MediaPickerOptions
    {
        public string Title { get; set; }
    }

    public class FileResult
    {
        internal FileResult(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FileName { get; }

        public string FullPath { get; }
    }

    public static class MediaPicker
    {
        const string PhotoSetting = "ZENLATIX_PHOTO";

        static string Photo => Environment.GetEnvironmentVariable(PhotoSetting);

        /// <summary>
        /// Without a picture the stand-in device has no camera.
        /// </summary>
        public static bool IsCaptureSupported => !string.IsNullOrEmpty(Photo);

        public static Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null)
        {
            return Task.FromResult(TakePhoto("Pick photo"));
        }

        public static Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null)
        {
            return Task.FromResult(TakePhoto("Camera"));
        }

        static FileResult TakePhoto(string action)
        {
            // No picture is what a user who backs out of the picker gives: null.
            if (string.IsNullOrEmpty(Photo))
            {
                Console.WriteLine($"{action}: cancelled ({PhotoSetting} is not set)");
                return null;
            }
            string copy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Path.GetFileName(Photo));
            File.Copy(Photo, copy, true);
            Console.WriteLine($"{action}: {Photo}");
            return new FileResult(copy);
        }
    }
}
