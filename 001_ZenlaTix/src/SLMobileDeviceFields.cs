/*
 * Maps one field definition row of the SLMobileDeviceFields table. Three Ignore properties give
 * other names for IDO, Property and DataType, reading and writing those columns, so each value is
 * stored once. CompareTo orders rows by IDO, then by Property.
 */
using System;
using SQLite;


namespace ZenlaTix
{
    [Table("SLMobileDeviceFields")]
    public class SLMobileDeviceFields : BaseData, IComparable<SLMobileDeviceFields>
    {
        /// <summary>
        /// Because of Ignore, only IDO becomes a column; setting IdoName writes that same column.
        /// </summary>
        [Ignore]
        public string IdoName { get { return this.IDO; } set { this.IDO = value; } }
        [Ignore]
        public string PropertyName { get { return this.Property; } set { this.Property = value; } }
        [Ignore]
        public string DerDataType { get { return this.DataType; } set { this.DataType = value; } }

        public string IDO { get; set; }
        public string Property { get; set; }
        public string Caption { get; set; }
        public string DataType { get; set; }
        public Boolean DownloadOnly { get; set; }
        public string InlineList { get; set; }
        public string LocalProperty { get; set; }
        /// <summary>
        /// MaxLength and Precision are nullable, so null means no value was given, which is
        /// distinct from 0.
        /// </summary>
        public Nullable<int> MaxLength { get; set; }
        public Nullable<int> Precision { get; set; }
        public Boolean ShowOnList { get; set; }
        public int Sequence { get; set; }
        public string DeviceInteraction { get; set; }
        public string FieldStyle { get; set; }

        [SyncIgnore]
        public bool BaseOverride { get; set; }
        /// <summary>
        /// Case-sensitive ordering. Sequence takes no part, so rows for one IDO sort by Property
        /// name rather than by Sequence.
        /// </summary>
        public int CompareTo(SLMobileDeviceFields other)
        {
            if (String.Compare(this.IDO, other.IDO) < 0)
            {
                return -1;
            }
            else if (String.Compare(this.IDO, other.IDO) == 0)
            {
                if (String.Compare(this.Property, other.Property) < 0)
                {
                    return -1;
                }
                else if (String.Compare(this.Property, other.Property) == 0)
                {
                    return 0;
                }
                else return 1;
            }
            else return 1;
        }
    }
}
