// Stand-in for Xamarin.Auth SecureStorageAccountStore: the accounts of a service are kept in
// Xamarin.Essentials SecureStorage under the service id, one escaped user name and password a
// line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Xamarin.Auth
{
    public static class SecureStorageAccountStore
    {
        const string PasswordKey = "Password";

        /// <summary>
        /// Saves the user's password for the service, in place of one saved before for the same
        /// user.
        /// </summary>
        public static async Task SaveAsync(string username, string password, string serviceId)
        {
            var accounts = (await FindAccountsForServiceAsync(serviceId)).Where(account => account.Username != username).ToList();
            accounts.Add(new Account(username, new Dictionary<string, string> { [PasswordKey] = password }));
            await SecureStorage.SetAsync(serviceId, string.Join("\n", accounts.Select(account => Uri.EscapeDataString(account.Username ?? "") + "=" + Uri.EscapeDataString(account.Properties[PasswordKey] ?? ""))));
        }

        public static async Task<List<Account>> FindAccountsForServiceAsync(string serviceId)
        {
            string stored = await SecureStorage.GetAsync(serviceId);
            if (string.IsNullOrEmpty(stored))
                return new List<Account>();
            return stored.Split('\n').Select(line => line.Split('=')).Select(parts => new Account(Uri.UnescapeDataString(parts[0]), new Dictionary<string, string> { [PasswordKey] = Uri.UnescapeDataString(parts[1]) })).ToList();
        }
    }
}
