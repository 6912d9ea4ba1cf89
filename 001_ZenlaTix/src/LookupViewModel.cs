using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// One row of a lookup or pick list. The lower-case names are the column aliases of the
    /// lookup SQL (label1 AS ..., field1 AS ...), which sqlite-net maps by name, and the binding
    /// paths of the LookupCell templates.
    /// </summary>
    public class LookupViewModel
    {
        public string label1 { get; set; }
        public string field1 { get; set; }
        public string label2 { get; set; }
        public string field2 { get; set; }
        public string label3 { get; set; }
        public string field3 { get; set; }
        public string label4 { get; set; }
        public string field4 { get; set; }
        public string label5 { get; set; }
        public string field5 { get; set; }
        public StackOrientation orientation { get; set; }
    }
}
