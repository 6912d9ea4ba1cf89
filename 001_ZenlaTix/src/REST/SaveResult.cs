/*
 * Carries a saved record with flags for a skipped save, an insert and success.
 */
namespace ZenlaTix.REST
{
    public class SaveResult<T>
    {
        public T record { get; set; }

        public bool skipSave { get; set; }

        public bool insert { get; set; }

        public bool result { get; set; }
    }
}
