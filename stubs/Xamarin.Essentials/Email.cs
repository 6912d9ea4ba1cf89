// Stand-in for Xamarin.Essentials Email: the stand-in device prints the message it was asked to
// compose.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Carries only the members that ComposeAsync prints, and composing completes at once.
    /// </summary>
    public enum EmailBodyFormat
    {
        /// <summary>
        /// Essentials also has PlainText as its first, default value, whereas here an unset format
        /// is Html.
        /// </summary>
        Html
    }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public EmailBodyFormat BodyFormat { get; set; }
        public List<string> To { get; set; }
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            Console.WriteLine($"E-mail to {string.Join("; ", message.To)}: {message.Subject} ({message.BodyFormat})");
            Console.WriteLine(message.Body);
            foreach (EmailAttachment attachment in message.Attachments)
                Console.WriteLine("Attachment: " + attachment.FullPath);
            return Task.CompletedTask;
        }
    }
}
