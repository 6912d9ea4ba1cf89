namespace ZenlaTix
{
    /// <summary>
    /// The single sign-on setup read from an .ionapi file or its QR code. The file's keys are
    /// lower case ("iu", "ti", ...); Json.NET matches them to these names regardless of case.
    /// </summary>
    public class MingleSetup
    {
        /// <summary>
        /// ION API base address.
        /// </summary>
        public string IU { get; set; }
        /// <summary>
        /// Tenant.
        /// </summary>
        public string TI { get; set; }
        /// <summary>
        /// Sign-on server address that the OA, OR and OT paths are joined to.
        /// </summary>
        public string PU { get; set; }
        /// <summary>
        /// Authorization path.
        /// </summary>
        public string OA { get; set; }
        /// <summary>
        /// Redirect address.
        /// </summary>
        public string RU { get; set; }
        /// <summary>
        /// Token revocation path.
        /// </summary>
        public string OR { get; set; }
        /// <summary>
        /// Token path.
        /// </summary>
        public string OT { get; set; }
        /// <summary>
        /// Client id.
        /// </summary>
        public string CI { get; set; }
        /// <summary>
        /// Client secret.
        /// </summary>
        public string CS { get; set; }
    }
}
