// Stand-in for ZXing.Net.Mobile.Forms' Android Init: the real one makes the scanner's Forms
// renderers known to the Android head. The stand-in's scanner is MobileBarcodeScanner alone,
// which needs no renderer, so there is nothing to make known.
namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}
