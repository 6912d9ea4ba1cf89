/*
 * Holds one attachment as a SQLite-mapped row. Each stored column's setter saves the value and
 * then calls OnPropertyChanged. The MediaType setter also announces IsImage, because IsImage is
 * computed from MediaType. Sorting orders rows by owning table, then row pointer, then document
 * name, so all attachments of one record sit together.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// An attachment. TableName is the ERP table of the record it belongs to ("fs_sro",
    /// "fs_incident", "fs_unit", …) and TableRowPointer that record's RowPointer.
    /// </summary>
    [Table("DocumentObjectAndRefViews")]
    public class DocumentObjectAndRefViews : BaseData, IComparable<DocumentObjectAndRefViews>
    {
        string _documentName, _documentExtension, _documentType, _mediaType, _storageMethod, _tableName, _tableRowPointer;
        byte[] _documentObject;

        public string DocumentName { get { return _documentName; } set { _documentName = value; OnPropertyChanged("DocumentName"); } }

        public string DocumentExtension { get { return _documentExtension; } set { _documentExtension = value; OnPropertyChanged("DocumentExtension"); } }

        public string DocumentType { get { return _documentType; } set { _documentType = value; OnPropertyChanged("DocumentType"); } }

        public string MediaType
        {
            get { return _mediaType; }
            set
            {
                _mediaType = value;
                OnPropertyChanged("MediaType");
                // IsImage has no field and no setter, so a bound picture view only refreshes when
                // MediaType changes because of this extra notification.
                OnPropertyChanged("IsImage");
            }
        }

        public string StorageMethod { get { return _storageMethod; } set { _storageMethod = value; OnPropertyChanged("StorageMethod"); } }

        public byte[] DocumentObject { get { return _documentObject; } set { _documentObject = value; OnPropertyChanged("DocumentObject"); } }

        /// <summary>
        /// NOCASE makes SQLite compare this column case-insensitively, so a query for "FS_SRO"
        /// matches "fs_sro". CompareTo below still uses case-sensitive String.Compare.
        /// </summary>
        [Collation("NOCASE")]
        public string TableName { get { return _tableName; } set { _tableName = value; OnPropertyChanged("TableName"); } }

        [Collation("NOCASE")]
        public string TableRowPointer { get { return _tableRowPointer; } set { _tableRowPointer = value; OnPropertyChanged("TableRowPointer"); } }

        /// <summary>
        /// True for an image media type ("image/png", "image/jpeg", …), which the list shows as a
        /// picture.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public bool IsImage
        {
            // A null MediaType gives false instead of throwing. The prefix test ignores case, so
            // "IMAGE/PNG" counts, but a bare "image" without the slash does not.
            get { return MediaType != null && MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase); }
        }

        public int CompareTo(DocumentObjectAndRefViews other)
        {
            // String.Compare sorts a null before any string, so rows with no TableName come first.
            int result = String.Compare(this.TableName, other.TableName);
            if (result == 0)
                result = String.Compare(this.TableRowPointer, other.TableRowPointer);
            if (result == 0)
                result = String.Compare(this.DocumentName, other.DocumentName);
            return result;
        }
    }
}
