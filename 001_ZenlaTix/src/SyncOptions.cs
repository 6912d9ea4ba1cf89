namespace ZenlaTix
{
    /// <summary>
    /// Options sent as JSON to MobileServiceGetDataSp; the property names are the keys the back
    /// office reads.
    /// </summary>
    public class SyncOptions
    {
        public bool IncludeLogo { get; set; }
        public bool AllowImages { get; set; }
        public bool AllowAttachments { get; set; }
        public bool IncludeImages { get; set; }
        public bool IncludeAttachments { get; set; }
        public string AppVersion { get; set; }
    }
}
