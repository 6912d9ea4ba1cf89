/*
 * Platform hook giving the app's version string and numeric build.
 */
using System;

namespace ZenlaTix
{
    public interface IAppVersion
    {
        string GetVersion();
        Int64 GetBuild();
                
    }
}
