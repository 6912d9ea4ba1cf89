using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// One entry of the flyout menu. FormName says which page it opens; custom forms carry
    /// their SLMobileDeviceIDOs row in Collection.
    /// </summary>
    public class MasterMenuItem
    {
        public string Caption { get; set; }
        public string FormName { get; set; }
        public ImageSource Image { get; set; }
        public bool IsCustom { get; set; }
        public SLMobileDeviceIDOs Collection { get; set; }
    }
}
