using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Attachment document types; the device offers those with StorageMethod "D".
    /// </summary>
    [Table("DocumentTypes")]
    public class DocumentTypes : BaseData, IComparable<DocumentTypes>
    {
        [Collation("NOCASE")]
        public string DocumentType { get; set; }
        public string DocumentExtension { get; set; }
        public string MediaType { get; set; }
        public string StorageMethod { get; set; }

        public int CompareTo(DocumentTypes other)
        {
            return String.Compare(this.DocumentType, other.DocumentType);
        }
    }
}
