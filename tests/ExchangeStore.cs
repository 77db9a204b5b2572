using System;
using System.IO;

namespace BelveNex.Triggers.Email.Tests
{
    /// <summary>The mailbox store of the Exchange stand-in: $EXCHANGE_STANDIN_ROOT/host/folder/*.eml.</summary>
    internal static class ExchangeStore
    {
        public static readonly string Root = Path.Combine(MailServer.Root, "exchange");

        static ExchangeStore()
        {
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_ROOT", Root);
        }

        /// <summary>An empty folder of a mailbox host.</summary>
        public static string Folder(string host, string path = "Inbox")
        {
            string folder = Path.Combine(Root, host, path);
            // Deleting first makes every call start empty, so messages from earlier runs never
            // match.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Stores a message that arrived at its date.</summary>
        public static void Put(string folder, string subject, DateTime date, string from = "alice@example.test", string to = "bob@example.test",
            string cc = null, string body = "hello", params (string Name, int Size)[] attachments)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".eml");
            MailServer.Message(subject, date, from, to, cc, body, attachments).WriteTo(path);
            File.SetLastWriteTime(path, date);
        }
    }
}
