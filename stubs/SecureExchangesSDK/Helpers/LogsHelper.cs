// Stand-in for the SecureExchanges SDK's LogsHelper: a sent message's log (its sender), read from the exchange
// server's store (Server/ExchangeStore.cs).
using SecureExchangesSDK.Models.Answer;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Server;
using System.IO;

namespace SecureExchangesSDK.Helpers
{
    public static class LogsHelper
    {
        /// <summary>
        /// The sender of the stored message args.MessageID; 404 when the store does not hold it.
        /// </summary>
        public static GetLogAnswer GetLog(GetLogArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                StoredMessage message = ExchangeStore.Read<StoredMessage>(Path.Combine(root, "messages", ExchangeStore.Name(args.MessageID), "message.json"));
                if (message == null)
                {
                    return new GetLogAnswer { Status = 404, Data = "Message not found" };
                }
                return new GetLogAnswer { Status = 200, Data = "OK", Log = new LogEntry { FromEmailAddress = message.FromEmailAddress } };
            }
        }
    }
}
