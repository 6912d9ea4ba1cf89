/*
 * Pairs an IsValid flag with an observable collection of LookupViewModel items.
 */
using System.Collections.ObjectModel;

namespace ZenlaTix
{
    public class ValidListSource
    {
        public bool IsValid { get; set; }
        public ObservableCollection<LookupViewModel> ListSource { get; set; }    
    }
}
