using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Multi-line editor that CustomEditorStyle and the Android editor renderer target.
    /// </summary>
    public class CustomEditor : Editor
    {
    }
}
