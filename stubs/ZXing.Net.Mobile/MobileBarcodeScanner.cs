// Stand-in for ZXing.Net.Mobile MobileBarcodeScanner: the camera of the stand-in device sees the
// PNG image that ZENLATIX_BARCODE_IMAGE names, and ZXing.Net decodes the barcode in it.
using System;
using System.Threading.Tasks;

namespace ZXing.Mobile
{
    public partial class MobileBarcodeScanner
    {
        const string ImageSetting = "ZENLATIX_BARCODE_IMAGE";

        /// <summary>
        /// Null, as when the user closes the scanner, if the camera sees no image or no barcode.
        /// </summary>
        public Task<Result> Scan()
        {
            return Task.Run(() =>
            {
#if NET
                if (Net.Mobile.Android.PermissionsHandler.CameraDenied)
                {
                    Console.WriteLine("Scanner: closed (camera permission denied)");
                    return null;
                }
#endif
                string file = Environment.GetEnvironmentVariable(ImageSetting);
                if (string.IsNullOrEmpty(file))
                {
                    Console.WriteLine($"Scanner: closed ({ImageSetting} is not set)");
                    return null;
                }
                PngImage image = PngImage.Read(file);
                Result result = new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(image.Luminance, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.Gray8));
                Console.WriteLine(result == null ? $"Scanner: no barcode in {file}, closed" : $"Scanner: {result.BarcodeFormat} read from {file}");
                return result;
            });
        }
    }
}
