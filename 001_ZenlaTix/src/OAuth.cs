using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Auth;
using Xamarin.Auth.Presenters;
using Xamarin.Essentials;

namespace ZenlaTix
{
    /// <summary>
    /// Single sign-on through the ION API. It builds the OAuth2 authenticator from the .ionapi
    /// settings and shows the sign-in, keeps the signed-in account (with its refresh token) in
    /// secure storage so that RestService can renew the access token, and forgets it again on
    /// sign-out.
    /// </summary>
    public static class OAuth
    {
        private static readonly HttpClient client = new HttpClient();
        private static string clientId;
        private static string clientSecret;
        private static string tokenUrl;
        private static string server;
        private static Account account;

        public static OAuth2Authenticator Authenticator { get; set; }
        public static bool IsAuthenticated { get; set; }
        public static bool IsAuthenticating { get; set; }
        /// <summary>
        /// When the access token is to be renewed. MinValue while the sign-in gave no expiry.
        /// </summary>
        public static DateTime TokenExpire { get; set; }

        /// <summary>
        /// Starts the sign-in with the client of a newly read setup. The client id and secret are
        /// kept in secure storage under the token address, so that Initialize signs in with the
        /// same client later.
        /// </summary>
        public static void SetupAuthenticator(string clientId, string clientSecret, string authUrl, string redirectUrl, string tokenUrl, EventHandler<AuthenticatorCompletedEventArgs> completed, EventHandler<AuthenticatorErrorEventArgs> error)
        {
            _ = SecureStorage.SetAsync(ClientKey(tokenUrl), clientId + "\n" + clientSecret);
            Login(clientId, clientSecret, authUrl, redirectUrl, tokenUrl, completed, error);
        }

        /// <summary>
        /// Signs in to the server with the client stored by SetupAuthenticator. An account saved
        /// for the server and not cleaned up yet is taken as signed in without showing the page;
        /// RestService then renews its access token.
        /// </summary>
        public static async void Initialize(string server, string authUrl, string redirectUrl, string tokenUrl, EventHandler<AuthenticatorCompletedEventArgs> completed, EventHandler<AuthenticatorErrorEventArgs> error)
        {
            try
            {
                string[] stored = (await SecureStorage.GetAsync(ClientKey(tokenUrl)))?.Split('\n') ?? new string[2];
                string saved = await SecureStorage.GetAsync(AccountKey(server));
                OAuth.server = server;
                if (saved != null)
                {
                    clientId = stored[0];
                    clientSecret = stored[1];
                    OAuth.tokenUrl = tokenUrl;
                    account = JsonConvert.DeserializeObject<Account>(saved);
                    IsAuthenticated = true;
                    return;
                }
                Login(stored[0], stored[1], authUrl, redirectUrl, tokenUrl, completed, error);
            }
            catch (Exception)
            {
                // No sign-in is under way; the next login or connectivity change starts one again.
                IsAuthenticating = false;
            }
        }

        /// <summary>
        /// Keeps the signed-in account of the server, whose refresh token renews the access token.
        /// </summary>
        public static void SaveCredentials(Account account, string server)
        {
            OAuth.account = account;
            OAuth.server = server;
            _ = SecureStorage.SetAsync(AccountKey(server), JsonConvert.SerializeObject(account));
        }

        /// <summary>
        /// Gets a new access token with the saved account's refresh token, as the authorization
        /// header value ("Bearer abc"). Null when there is no refresh token or the sign-on server
        /// refuses it.
        /// </summary>
        public static async Task<string> RefreshTokenAsync()
        {
            if (account == null || tokenUrl == null || !account.Properties.TryGetValue("refresh_token", out string refreshToken))
            {
                return null;
            }
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
            };
            try
            {
                using (HttpResponseMessage response = await client.PostAsync(tokenUrl, new FormUrlEncodedContent(form)))
                {
                    JObject reply = JObject.Parse(await response.Content.ReadAsStringAsync());
                    if (!response.IsSuccessStatusCode || reply["access_token"] == null)
                    {
                        return null;
                    }
                    foreach (JProperty property in reply.Properties())
                    {
                        account.Properties[property.Name] = property.Value.ToString();
                    }
                    // Renewed 350 seconds early, as at sign-in.
                    if (reply["expires_in"] != null)
                    {
                        TokenExpire = DateTime.Now.AddSeconds((double)reply["expires_in"] - 350);
                    }
                    SaveCredentials(account, server);
                    return account.Properties["token_type"] + " " + account.Properties["access_token"];
                }
            }
            catch (Exception)
            {
                // The sign-on server could not be reached or did not answer with JSON.
                return null;
            }
        }

        /// <summary>
        /// Signs out: the saved account and its refresh token are removed.
        /// </summary>
        public static Task Cleanup()
        {
            if (server != null)
            {
                SecureStorage.Remove(AccountKey(server));
            }
            account = null;
            IsAuthenticated = false;
            IsAuthenticating = false;
            TokenExpire = DateTime.MinValue;
            return Task.CompletedTask;
        }

        private static void Login(string id, string secret, string authUrl, string redirectUrl, string tokenUrl, EventHandler<AuthenticatorCompletedEventArgs> completed, EventHandler<AuthenticatorErrorEventArgs> error)
        {
            clientId = id;
            clientSecret = secret;
            OAuth.tokenUrl = tokenUrl;
            Authenticator = new OAuth2Authenticator(id, secret, null, new Uri(authUrl), new Uri(redirectUrl), new Uri(tokenUrl));
            Authenticator.Completed += completed;
            Authenticator.Error += error;
            IsAuthenticating = true;
            new OAuthLoginPresenter().Login(Authenticator);
        }

        private static string ClientKey(string tokenUrl)
        {
            return "OAuth client " + tokenUrl;
        }

        private static string AccountKey(string server)
        {
            return "OAuth account " + server;
        }
    }
}
