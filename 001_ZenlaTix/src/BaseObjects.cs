/*
 * Shared constants and plain data shapes for an IDO request REST service: URL templates,
 * name/value property records, a batch of rows with a paging bookmark, an upload action and a
 * response carrying updated items and a conflict flag.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace ZenlaTix
{
    public static class Constants
    {

        /// <summary>
        /// Composite format template where {0} is the host and {1} the trailing service path;
        /// IONAPIRestUrl below takes three arguments instead of two.
        /// </summary>
        public static string SSLRestUrl = @"https://{0}/IDORequestService/MGRestService.svc/{1}";
        public static string IONAPIRestUrl = @"{0}/{1}/CSI/IDORequestService/MGRestService.svc/{2}";
    }

    public class IDOProperties {
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// IsNull and Modified are strings, not booleans.
        /// </summary>
        public string IsNull { get; set; }
        public string Modified { get; set; }
    }

    public class DataSync {
        /// <summary>
        /// Outer list holds rows; each inner list holds one row's name/value properties.
        /// </summary>
        public List<List<IDOProperties>> Items { get; set; }
        public string Message { get; set; }
        public int MessageCode { get; set; }
        public string Bookmark { get; set; }
        string TableName { get; set; }

        public DataSync(string tableName = null) {
            this.TableName = tableName;
        }
    }

    public class DataUpload
    {
        public string Action { get; set; }
        public string ItemId { get; set; }
        public IDOProperties[] Properties { get; set; }
    }

    public class DataResponse
    {
        public string Message { get; set; }
        public int MessageCode { get; set; }
        public IDOProperties[] UpdatedItems { get; set; }
        public bool HasConflict { get; set; }
        public DataResponse() {
            this.Message = null;
            this.MessageCode = 0;
        }
    }

}
