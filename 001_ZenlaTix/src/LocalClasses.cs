/*
 * Attribute classes for tagging tables and properties; each only keeps its constructor arguments
 * in public fields, and none defines behaviour of its own.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Keeps a name and link column names; when no link names are passed, params supplies an empty
    /// array, not null.
    /// </summary>
    class ParentTable : Attribute
    {
        public string _name;
        public string[] _linkby;

        public ParentTable(string name, params string[] linkby)
        {
            _name = name;
            _linkby = linkby;
        }
    }

    class Remap : Attribute
    {
        public Remap()
        {
        }
    }

    class SyncIgnore : Attribute
    {
        public SyncIgnore()
        {
        }
    }

    class Custom : Attribute
    {
        public Custom()
        {
        }

    }

    /// <summary>
    /// Keeps two separate sets of four numbers, suffixed 10 and 9, exactly as passed, with no check
    /// relating them.
    /// </summary>
    class MinimumVersion : Attribute
    {
        public readonly int _Major10;
        public readonly int _Minor10;
        public readonly int _Release10;
        public readonly int _Build10;
        public readonly int _Major9;
        public readonly int _Minor9;
        public readonly int _Release9;
        public readonly int _Build9;

        public MinimumVersion(int major10, int minor10, int release10, int build10, int major9, int minor9, int release9, int build9)
        {
            _Major10 = major10;
            _Minor10 = minor10;
            _Release10 = release10;
            _Build10 = build10;
            _Major9 = major9;
            _Minor9 = minor9;
            _Release9 = release9;
            _Build9 = build9;
        }
    }

    /// <summary>
    /// Keeps one string exactly as passed, which may be null.
    /// </summary>
    class UploadInclude : Attribute
    {
        public string _dependant;

        public UploadInclude(string dependant)
        {
            _dependant = dependant;
        }


    }
}
