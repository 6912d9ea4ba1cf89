// Stand-in for Xamarin.Auth OAuth2Authenticator: it posts a grant to the token URL that the code
// hands it, with the code's client id and secret, and completes with the account that the
// server's reply describes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Xamarin.Auth
{
    public class OAuth2Authenticator
    {
        CancellationTokenSource pending;

        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            Scope = scope;
            AuthorizeUrl = authorizeUrl;
            RedirectUrl = redirectUrl;
            AccessTokenUrl = accessTokenUrl;
        }

        internal string ClientId { get; }
        internal string ClientSecret { get; }
        internal string Scope { get; }
        internal Uri AuthorizeUrl { get; }
        internal Uri RedirectUrl { get; }
        internal Uri AccessTokenUrl { get; }

        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

        public event EventHandler<AuthenticatorErrorEventArgs> Error;

        /// <summary>
        /// Ends the sign-in without an account, dropping a token request still on its way.
        /// </summary>
        public void OnCancelled()
        {
            pending?.Cancel();
            Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(null));
        }

        /// <summary>
        /// Posts the grant, with the client id and secret, to the token URL. A reply with an
        /// access token completes the sign-in; any other reply or failure raises Error.
        /// </summary>
        internal async Task RequestAccessTokenAsync(IDictionary<string, string> grant)
        {
            var form = new Dictionary<string, string>(grant)
            {
                ["client_id"] = ClientId,
                ["client_secret"] = ClientSecret,
            };
            var cancel = new CancellationTokenSource();
            pending = cancel;
            try
            {
                using (var client = new HttpClient())
                using (HttpResponseMessage response = await client.PostAsync(AccessTokenUrl, new FormUrlEncodedContent(form), cancel.Token))
                {
                    string text = await response.Content.ReadAsStringAsync();
                    Dictionary<string, string> reply = JObject.Parse(text).Properties().ToDictionary(p => p.Name, p => p.Value.ToString());
                    if (!response.IsSuccessStatusCode || !reply.ContainsKey("access_token"))
                    {
                        reply.TryGetValue("error_description", out string description);
                        reply.TryGetValue("error", out string error);
                        Error?.Invoke(this, new AuthenticatorErrorEventArgs(description ?? error ?? response.ReasonPhrase, null));
                        return;
                    }
                    Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(new Account(null, reply)));
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // OnCancelled has already completed the sign-in.
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, new AuthenticatorErrorEventArgs(ex.Message, ex));
            }
        }
    }
}
