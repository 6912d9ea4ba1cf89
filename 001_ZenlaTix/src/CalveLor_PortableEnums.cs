namespace ZenlaTix
{
    public enum CustomerFilter
    {
        All,
        AssignedToWork,
        AssignedToPartner,
        PartnersArea
    }

    public enum ItemFilter
    {
        All,
        PartnerWarehouse
    }

    public enum UnitFilter
    {
        All,
        AssignedToWork,
        OwnedByCustomer,
        AssignedToPartner
    }

    /// <summary>
    /// Log levels of gLogDetailLevel, in the order of the settings list (0 exceptions only,
    /// 1 none; 2 logs everything).
    /// </summary>
    public enum LogDetailType
    {
        ExceptionsOnly,
        None
    }

    /// <summary>
    /// Attachment download modes. LOCAL_Settings stores them as an int, so the member order must
    /// not change.
    /// </summary>
    public enum HandleBlobData
    {
        Exclude, //Data blob tables don't download. Layouts display no attachments
        Include, //Auto-download data blobs for all rows (condition, layouts, and layout docs ignored). FSAttachments.Data is Null unless downloaded
        ActiveOnly //Layouts view will automatically download data blobs for all FSWAttachments. FSAttachments.Data is Null unless downloaded
    }
}
