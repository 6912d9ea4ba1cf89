using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Label type that the pages use for captions and values; it adds nothing to Label.
    /// </summary>
    public class CustomLabel : Label
    {
    }
}
