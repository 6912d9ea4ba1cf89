/*
 * Takes a Xamarin.Auth OAuth2Authenticator and runs the platform login with it.
 */
using Xamarin.Auth;

namespace ZenlaTix.Interfaces
{
    public interface IOAuthAuthenticator
    {
        void Login(OAuth2Authenticator authenticator);
    }
}
