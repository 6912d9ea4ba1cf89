// The entry of the stand-in device (not part of the Android app): Android itself starts the app,
// here stubs/Android's Launcher does, creating MainActivity and showing it on the text screen.
static class Program
{
    static int Main(string[] args) => Android.App.Launcher.Main(args);
}
