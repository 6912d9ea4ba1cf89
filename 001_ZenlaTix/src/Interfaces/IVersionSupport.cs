/*
 * Checks two kinds of version against minimums, each given as two sets of major, minor, revision
 * and build numbers suffixed 10 and 9, and exposes LOCAL_Settings.
 */
namespace ZenlaTix.Interfaces
{
    public interface IVersionSupport
    {
        LOCAL_Settings Settings { get; }
        bool IsToolsetMinimumSupported(int major10, int minor10, int revision10, int build10, int major9, int minor9, int revision9, int build9);
        bool IsSyteLineMinimumSupported(int major10, int minor10, int revision10, int build10, int major9, int minor9, int revision9, int build9);
    }
}
