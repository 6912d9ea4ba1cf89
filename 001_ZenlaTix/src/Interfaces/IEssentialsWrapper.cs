/*
 * Wraps platform calls to check and open a query string, and to store and read keyed strings.
 */
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IEssentialsWrapper
    {
        Task<bool> CanOpenAsync(string query);
        Task OpenAsync(string query);
        Task StoreValueAsync(string key, string value);
        Task<string> GetValueAsync(string key);
    }
}
