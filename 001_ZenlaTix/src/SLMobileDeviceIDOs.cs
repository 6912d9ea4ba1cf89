/*
 * SQLite row describing one IDO on the device: its table, list and detail captions, menu
 * visibility, which actions (add, delete, notes, documents, camera) are allowed, and an image
 * stored as a blob.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLMobileDeviceIDOs")]
    public class SLMobileDeviceIDOs : BaseData, IComparable<SLMobileDeviceIDOs>
    {
        public string IdoName { get; set; }
        public string TableName { get; set; }
        public string ListCaption { get; set; }
        public string DetailCaption { get; set; }
        public bool ShowOnMenu { get; set; }
        public bool AllowAdd { get; set; }
        public bool AllowDelete { get; set; }
        public bool AllowNotes { get; set; }
        public bool AllowDocuments { get; set; }
        public bool AllowCamera { get; set; }
        public bool IsSystem { get; set; }
        public bool ShownInBase { get; set; }
        public byte[] Picture { get; set; }

        /// <summary>
        /// Orders by IdoName using culture-sensitive String.Compare, where a null name sorts before
        /// any text; other must not be null.
        /// </summary>
        public int CompareTo(SLMobileDeviceIDOs other)
        {
            if (System.String.Compare(this.IdoName, other.IdoName) < 0)
            {
                return -1;
            }
            if (System.String.Compare(this.IdoName, other.IdoName) == 0)
            {
                return 0;
            }
            return 1;
        }
    }
}
