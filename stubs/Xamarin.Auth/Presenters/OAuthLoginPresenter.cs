// Stand-in for Xamarin.Auth's login presenter, the browser page where the user signs in: the
// user's credentials are the settings ZENLATIX_ION_USER and ZENLATIX_ION_PASSWORD, and signing
// in posts them to the token URL as a password grant.
using System;
using System.Collections.Generic;

namespace Xamarin.Auth.Presenters
{
    public class OAuthLoginPresenter
    {
        const string UserSetting = "ZENLATIX_ION_USER";
        const string PasswordSetting = "ZENLATIX_ION_PASSWORD";

        public void Login(OAuth2Authenticator authenticator)
        {
            Console.WriteLine($"Sign-in page: {authenticator.AuthorizeUrl}?client_id={authenticator.ClientId}&redirect_uri={authenticator.RedirectUrl}");
            string user = Environment.GetEnvironmentVariable(UserSetting);
            // Without credentials the user closes the page.
            if (string.IsNullOrEmpty(user))
            {
                Console.WriteLine($"Sign-in page closed ({UserSetting} is not set)");
                authenticator.OnCancelled();
                return;
            }
            var grant = new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = user,
                ["password"] = Environment.GetEnvironmentVariable(PasswordSetting) ?? "",
            };
            if (!string.IsNullOrEmpty(authenticator.Scope))
                grant["scope"] = authenticator.Scope;
            _ = authenticator.RequestAccessTokenAsync(grant);
        }
    }
}
