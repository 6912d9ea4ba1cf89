/*
 * Passes URL launching and secure key-value storage through to Xamarin.Essentials behind
 * IEssentialsWrapper, so callers get tasks for checking, opening, storing and reading.
 */
using System.Threading.Tasks;
using ZenlaTix.Interfaces;
using Xamarin.Essentials;

namespace ZenlaTix.Wrappers
{
    public class EssentialsWrapper : IEssentialsWrapper
    {
        public Task<bool> CanOpenAsync(string query)
        {
            return Launcher.CanOpenAsync(query);
        }

        public Task OpenAsync(string query)
        {
            return Launcher.OpenAsync(query);
        }

        public Task StoreValueAsync(string key, string value)
        {
            // A null or empty value removes the key instead of being stored.
            if (string.IsNullOrEmpty(value))
            {
                // Remove is synchronous, so Task.Run wraps it so that both branches return a Task.
                return Task.Run(() => SecureStorage.Remove(key));
            }
            else
            {
                return SecureStorage.SetAsync(key, value);
            }
        }

        public Task<string> GetValueAsync(string key)
        {
            return SecureStorage.GetAsync(key);
        }
    }
}
