/*
 * Plain holder of sign-in fields: credentials, merchant id, new password and app token.
 */
namespace ZenlaTix.Droid.Data
{
    public class SessionVO
    {
        public string username;
        public string password;
        public int merchantID;
        public string newPassword;
        public string AppToken;
    }
}
