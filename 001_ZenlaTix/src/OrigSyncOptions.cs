namespace ZenlaTix
{
    /// <summary>
    /// The reduced option set for back offices that reject the full SyncOptions payload.
    /// </summary>
    public class OrigSyncOptions
    {
        public bool IncludeLogo { get; set; }
    }
}
