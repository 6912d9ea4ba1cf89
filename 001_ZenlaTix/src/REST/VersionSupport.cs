/*
 * Checks whether the connected server's versions meet a minimum, reading version strings from the
 * local settings record: gCSIVersion for one check and gMongooseVersion for the toolset check.
 * Each check takes two sets of thresholds, one applied when the installed major version is 9 and
 * one for any other major version. It compares major, minor, revision and build in turn.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using System.Security;

namespace ZenlaTix.REST
{
    public class VersionSupport: ZenlaTix.Interfaces.IVersionSupport
    {
        /// <summary>
        /// The settings object is captured at construction and never reread, so if
        /// Shared.LocalSettings is later replaced by a new object, this instance keeps reading the
        /// old one.
        /// </summary>
        private LOCAL_Settings _settings { get; }
        public LOCAL_Settings Settings
        {
            get
            {
                return _settings;
            }
        }

        public VersionSupport(LOCAL_Settings settings)
        {
            _settings = settings;
        }
   
        public bool IsSyteLineMinimumSupported(int major10, int minor10, int revision10, int build10, int major9, int minor9, int revision9, int build9)
        {
            try
            {
                // An unknown version is treated as supported.
                if (_settings.gCSIVersion == null)
                {
                    return true;
                }
                // A string with fewer than three parts throws IndexOutOfRangeException, which the
                // catch turns into false; non-numeric parts parse as 0, and a missing fourth part
                // counts as build 0.
                string[] version = _settings.gCSIVersion.Split('.');
                int ptrMaj;
                int.TryParse(version[0], out ptrMaj);
                int ptrMin;
                int.TryParse(version[1], out ptrMin);
                int ptrRev;
                int.TryParse(version[2], out ptrRev);
                int ptrBld;
                if (version.Length == 4)
                {
                    int.TryParse(version[3], out ptrBld);
                }
                else
                {
                    ptrBld = 0;
                }

                if (ptrMaj == 9)
                {
                    if ((ptrMaj > major9) || ((ptrMaj == major9) && (ptrMin > minor9)) || ((ptrMaj == major9) && (ptrMin == minor9) && (ptrRev > revision9)) || ((ptrMaj == major9) && (ptrMin == minor9) && (ptrRev == revision9) && (ptrBld >= build9)))
                    {
                        return true;
                    }
                }
                else
                {
                    if ((ptrMaj > major10) || ((ptrMaj == major10) && (ptrMin > minor10)) || ((ptrMaj == major10) && (ptrMin == minor10) && (ptrRev > revision10)) || ((ptrMaj == major10) && (ptrMin == minor10) && (ptrRev == revision10) && (ptrBld >= build10)))
                    {
                        return true;
                    }
                }
                // Falling through means the installed version is below the threshold for its major
                // version.
                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool IsToolsetMinimumSupported(int major10, int minor10, int revision10, int build10, int major9, int minor9, int revision9, int build9
                )
        {
            try
            {
                // The toolset check follows the same rules as above, applied to the toolset
                // version string.
                if (_settings.gMongooseVersion == null)
                {
                    return true;
                }
                string[] version = _settings.gMongooseVersion.Split('.');
                int ptrMaj;
                int.TryParse(version[0], out ptrMaj);
                int ptrMin;
                int.TryParse(version[1], out ptrMin);
                int ptrRev;
                int.TryParse(version[2], out ptrRev);
                int ptrBld;
                if (version.Length == 4)
                {
                    int.TryParse(version[3], out ptrBld);
                }
                else
                {
                    ptrBld = 0;
                }

                if (ptrMaj == 9)
                {
                    if ((ptrMaj > major9) || ((ptrMaj == major9) && (ptrMin > minor9)) || ((ptrMaj == major9) && (ptrMin == minor9) && (ptrRev > revision9)) || ((ptrMaj == major9) && (ptrMin == minor9) && (ptrRev == revision9) && (ptrBld >= build9)))
                    {
                        return true;
                    }
                }
                else
                {
                    if ((ptrMaj > major10) || ((ptrMaj == major10) && (ptrMin > minor10)) || ((ptrMaj == major10) && (ptrMin == minor10) && (ptrRev > revision10)) || ((ptrMaj == major10) && (ptrMin == minor10) && (ptrRev == revision10) && (ptrBld >= build10)))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
