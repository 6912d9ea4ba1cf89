// Stand-in for Xamarin.Auth Account and its event arguments: what a sign-in hands back.
using System;
using System.Collections.Generic;

namespace Xamarin.Auth
{
    /// <summary>
    /// The account keeps its own copy of the given properties, and the completed-event arguments
    /// count as authenticated exactly when they carry an account.
    /// </summary>
    public class Account
    {
        public Account(string username, IDictionary<string, string> properties)
        {
            Username = username;
            Properties = new Dictionary<string, string>(properties);
        }

        public string Username { get; set; }

        public Dictionary<string, string> Properties { get; }
    }

    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        internal AuthenticatorCompletedEventArgs(Account account)
        {
            Account = account;
        }

        /// <summary>
        /// Null when the sign-in was cancelled.
        /// </summary>
        public Account Account { get; }

        public bool IsAuthenticated => Account != null;
    }

    public class AuthenticatorErrorEventArgs : EventArgs
    {
        internal AuthenticatorErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }
}
