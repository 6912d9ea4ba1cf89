using Newtonsoft.Json;

namespace ZenlaTix
{
	/// <summary>
	/// Holds one sync response from the back office: settings, filters, transactional tables and
	/// master tables. A missing JSON key leaves its member at the C# default. Arrays stay null,
	/// numbers stay 0 and flags stay false, except AllowDeviceSettings, which starts as true.
	/// Callers must tell a null array (key absent) from an empty one (key sent with no rows).
	/// </summary>
	public class TransactionalDataResponse : System.IDisposable
	{
		/// <summary>
		/// Gets or sets the number of records.
		/// </summary>
		/// <value>The record count.</value>
		public int RecordCount { get; set; }
		/// <summary>
		/// Gets or sets the error message.
		/// </summary>
		/// <value>The error message.</value>
		public string ErrorMessage { get; set; }
		/// <summary>
		/// Gets or sets the warning message.
		/// </summary>
		/// <value>The warning message.</value>
		public string WarningMessage { get; set; }
		/// <summary>
		/// Gets or sets the warning cancel.
		/// </summary>
		/// <value>The warning cancel.</value>
		public string WarningCancel { get; set; }
		/// <summary>
		/// Gets or sets the app version.
		/// </summary>
		/// <value>The app version.</value>
		public string AppVersion { get; set; }
		/// <summary>
		/// Gets or sets the MG version.
		/// </summary>
		/// <value>The MG version.</value>
		public string MGVersion { get; set; }
		/// <summary>
		/// Gets or sets the company image.
		/// </summary>
		/// <value>The company image.</value>
		public string CompanyImage { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:ZenlaTix.TransactionalDataResponse"/> settings changed.
		/// </summary>
		/// <value><c>true</c> if settings changed; otherwise, <c>false</c>.</value>
		public bool SettingsChanged { get; set; }
		/// <summary>
		/// Gets or sets the customer filter.
		/// </summary>
		/// <value>The customer filter.</value>
		public int CustomerFilter { get; set;}
		/// <summary>
		/// Gets or sets the unit filter.
		/// </summary>
		/// <value>The unit filter.</value>
		public int UnitFilter { get; set; }
		/// <summary>
		/// Gets or sets the item filter.
		/// </summary>
		/// <value>The item filter.</value>
		public int ItemFilter { get; set; }
		/// <summary>
		/// Gets or sets the past history.
		/// </summary>
		/// <value>The past history.</value>
		public int PastHistory { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:ZenlaTix.TransactionalDataResponse"/> include obsolete.
		/// </summary>
		/// <value><c>true</c> if include obsolete; otherwise, <c>false</c>.</value>
		public bool IncludeObsolete { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:ZenlaTix.TransactionalDataResponse"/> include slow moving.
		/// </summary>
		/// <value><c>true</c> if include slow moving; otherwise, <c>false</c>.</value>
		public bool IncludeSlowMoving { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:ZenlaTix.TransactionalDataResponse"/> include attachments.
		/// </summary>
		/// <value><c>true</c> if include attachments; otherwise, <c>false</c>.</value>
		public bool IncludeAttachments { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:ZenlaTix.TransactionalDataResponse"/> include images.
		/// </summary>
		/// <value><c>true</c> if include images; otherwise, <c>false</c>.</value>
		public bool IncludeImages { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:ZenlaTix.TransactionalDataResponse"/> allow attachments.
		/// </summary>
		/// <value><c>true</c> if allow attachments; otherwise, <c>false</c>.</value>
		public bool AllowAttachments { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:ZenlaTix.TransactionalDataResponse"/> allow images.
		/// </summary>
		/// <value><c>true</c> if allow images; otherwise, <c>false</c>.</value>
		public bool AllowImages { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:ZenlaTix.TransactionalDataResponse"/> allow device settings.
		/// </summary>
		/// <value><c>true</c> if allow device settings; otherwise, <c>false</c>.</value>
		public bool AllowDeviceSettings { get; set; } = true;

		#region Transactional Tables
		/// <summary>
		/// Each JsonProperty key is the plural table name while the property is singular. Renaming
		/// a property is harmless, but changing a key string silently stops that table from being
		/// filled, leaving it null. Every array here must also be nulled in Dispose.
		/// </summary>
		[JsonProperty("FSSchedules")]
		public FSSchedules[] FSSchedule { get; set; }

		[JsonProperty("DocumentObjectAndRefViews")]
		public DocumentObjectAndRefViews[] DocumentObjectAndRefView { get; set; }

		[JsonProperty("FSIncidents")]
		public FSIncidents[] FSIncident { get; set; }

		[JsonProperty("FSSROs")]
		public FSSROs[] FSSRO { get; set; }

		[JsonProperty("FSSROLines")]
		public FSSROLines[] FSSROLine { get; set; }

		[JsonProperty("FSSROOpers")]
		public FSSROOpers[] FSSROOper { get; set; }

		[JsonProperty("FSSROMatls")]
		public FSSROMatls[] FSSROMatl { get; set; }

		[JsonProperty("FSSROLabors")]
		public FSSROLabors[] FSSROLabor { get; set; }

		[JsonProperty("FSSROMiscs")]
		public FSSROMiscs[] FSSROMisc { get; set; }

		[JsonProperty("FSSROInspects")]
		public FSSROInspects[] FSSROInspect { get; set; }

		[JsonProperty("FSSROSerials")]
		public FSSROSerials[] FSSROSerial { get; set; }

		[JsonProperty("SLCustomers")]
		public SLCustomers[] SLCustomer { get; set; }

		[JsonProperty("SLObjectNotes")]
		public SLObjectNotes[] SLObjectNote { get; set; }

		[JsonProperty("FSUnits")]
		public FSUnits[] FSUnit { get; set; }
		#endregion

		#region Master Tables
		/// <summary>
		/// Reference tables. The same rules apply: keys must match the server names exactly, and
		/// each new member needs a matching line in Dispose.
		/// </summary>
		[JsonProperty("FSConfigs")]
		public FSConfigs[] FSConfig { get; set; }

		[JsonProperty("FSApptStats")]
		public FSApptStats[] FSApptStat { get; set; }

		[JsonProperty("DocumentTypes")]
		public DocumentTypes[] DocumentType { get; set; }

		[JsonProperty("FSMeasTypeResps")]
		public FSMeasTypeResps[] FSMeasTypeResp { get; set; }

		[JsonProperty("FSOperCodes")]
		public FSOperCodes[] FSOperCode { get; set; }

		[JsonProperty("FSWorkCodes")]
		public FSWorkCodes[] FSWorkCode { get; set; }

		[JsonProperty("FSMiscCodes")]
		public FSMiscCodes[] FSMiscCode { get; set; }

		[JsonProperty("FSPayTypes")]
		public FSPayTypes[] FSPayType { get; set; }

		[JsonProperty("FSPartners")]
		public FSPartners[] FSPartner { get; set; }

		[JsonProperty("FSPartnerAreas")]
		public FSPartnerAreas[] FSPartnerArea { get; set; }

		[JsonProperty("FSPriorCodes")]
		public FSPriorCodes[] FSPriorCode { get; set; }

		[JsonProperty("FSStatCodes")]
		public FSStatCodes[] FSStatCode { get; set; }

		[JsonProperty("SLItemLocs")]
		public SLItemLocs[] SLItemLoc { get; set; }

		[JsonProperty("SLLotLocs")]
		public SLLotLocs[] SLLotLoc { get; set; }

		[JsonProperty("SLItems")]
		public SLItems[] SLItem { get; set; }

		[JsonProperty("FSUnitStatCodes")]
		public FSUnitStatCodes[] FSUnitStatCode { get; set; }

		[JsonProperty("SLSites")]
		public SLSites[] SLSite { get; set; }

		[JsonProperty("SLUMs")]
		public SLUMs[] SLUM { get; set; }

		[JsonProperty("SLWhses")]
		public SLWhses[] SLWhse { get; set; }

		[JsonProperty("FSParms")]
		public FSParms[] FSParm { get; set; }

		[JsonProperty("CCICards")]
		public CCICards[] CCICard { get; set; }

		[JsonProperty("CCISystems")]
		public CCISystems[] CCISystem { get; set; }

		[JsonProperty("CCIParms")]
		public CCIParms[] CCIParm { get; set; }

		[JsonProperty("FSReasons")]
		public FSReasons[] FSReason { get; set; }

		[JsonProperty("FSReasonSpecs")]
		public FSReasonSpecs[] FSReasonSpec { get; set; }

		[JsonProperty("FSResolutions")]
		public FSResolutions[] FSResolution { get; set; }

		[JsonProperty("FSResolutionSpecs")]
		public FSResolutionSpecs[] FSResolutionSpec { get; set; }

		[JsonProperty("FSIncReasons")]
		public FSIncReasons[] FSIncReason { get; set; }

		[JsonProperty("FSSROReasons")]
		public FSSROReasons[] FSSROReason { get; set; }

		[JsonProperty("SLItemWhses")]
		public SLItemWhses[] SLItemWhse { get; set; }

		[JsonProperty("SLReasons")]
		public SLReasons[] SLReason { get; set; }

		[JsonProperty("FSInspectTypes")]
		public FSInspectTypes[] FSInspectType { get; set; }

		[JsonProperty("SLInvparms")]
		public SLInvparms[] SLInvparm { get; set; }

		[JsonProperty("SLMobileDeviceFields")]
		public SLMobileDeviceFields[] SLMobileDeviceField { get; set; }

		[JsonProperty("SLMobileDeviceIDOs")]
		public SLMobileDeviceIDOs[] SLMobileDeviceIDO { get; set; }
		/// <summary>
		/// Gets or sets the SLMobileDeviceChildIDO
		/// </summary>
		/// <value>The SLMobileDeviceChildIDO.</value>
		[JsonProperty("SLMobileDeviceChildIDOs")]
		public SLMobileDeviceChildIDOs[] SLMobileDeviceChildIDO { get; set; }

		/// <summary>
		/// Any table added after this one belongs in Dispose as well, or it stays referenced after
		/// disposal.
		/// </summary>
		[JsonProperty("SLMobileDeviceIDOLinks")]
		public SLMobileDeviceIDOLinks[] SLMobileDeviceIDOLink { get; set; }

		/// <summary>
		/// Local Custom Records
		/// </summary>
		/// <value>The local custom record.</value>
		[JsonProperty("LocalCustomRecords")]
		public LocalCustomRecords[] LocalCustomRecord { get; set; }
		#endregion
		/// <summary>
		/// Clears the version, image
		/// and table data.
		/// </summary>
		public void Dispose(){
			// Dispose only drops references so the large arrays and the image string can be
			// collected. Nothing unmanaged is released and the object stays usable. RecordCount,
			// the messages, the filters and every flag keep their values afterwards.
			this.AppVersion = null;
			this.MGVersion = null;
			this.CompanyImage = null;

			// This block must list every transactional table declared above. One left out keeps
			// its rows alive for as long as this object is referenced.
			this.FSSchedule = null;
			this.DocumentObjectAndRefView = null;
			this.FSIncident = null;
			this.FSSRO = null;
			this.FSSROLine = null;
			this.FSSROOper = null;
			this.FSSROMatl = null;
			this.FSSROLabor = null;
			this.FSSROMisc = null;
			this.FSSROInspect = null;
			this.FSSROSerial = null;
			this.SLCustomer = null;
			this.SLObjectNote = null;
			this.FSUnit = null;

			// This block must list every master table declared above, for the same reason as the
			// transactional block.
			this.FSConfig = null;
			this.FSApptStat = null;
			this.DocumentType = null;
			this.FSMeasTypeResp = null;
			this.FSOperCode = null;
			this.FSWorkCode = null;
			this.FSMiscCode = null;
			this.FSPayType = null;
			this.FSPartner = null;
			this.FSPartnerArea = null;
			this.FSPriorCode = null;
			this.FSStatCode = null;
			this.SLItemLoc = null;
			this.SLLotLoc = null;
			this.SLItem = null;
			this.FSUnitStatCode = null;
			this.SLSite = null;
			this.SLUM = null;
			this.SLWhse = null;
			this.FSParm = null;
			this.CCICard = null;
			this.CCISystem = null;
			this.CCIParm = null;
			this.FSReason = null;
			this.FSReasonSpec = null;
			this.FSResolution = null;
			this.FSResolutionSpec = null;
			this.FSIncReason = null;
			this.FSSROReason = null;
			this.SLItemWhse = null;
			this.SLReason = null;
			this.FSInspectType = null;
			this.SLInvparm = null;
			this.SLMobileDeviceField = null;
			this.SLMobileDeviceIDO = null;
			this.SLMobileDeviceChildIDO = null;
			this.SLMobileDeviceIDOLink = null;
			this.LocalCustomRecord = null;
		}
	}
}
