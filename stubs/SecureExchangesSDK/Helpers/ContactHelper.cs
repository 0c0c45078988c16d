// Stand-in for the SecureExchanges SDK's ContactHelper: importing contacts into the exchange server's store
// (Server/ExchangeStore.cs).
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.Server;
using System;
using System.Collections.Generic;

namespace SecureExchangesSDK.Helpers
{
    public static class ContactHelper
    {
        /// <summary>
        /// Records the contacts in contacts/&lt;serial&gt;.json: each replaces the contact with the same e-mail
        /// (ignoring case), the others are added.
        /// </summary>
        public static SyncUsersAnswer ImportUsers(ImportUsersArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                string path = ExchangeStore.PathOf(root, "contacts", ExchangeStore.Name(args.Serial) + ".json");
                List<ImportContact> contacts = ExchangeStore.Read<List<ImportContact>>(path) ?? new List<ImportContact>();
                List<ImportContact> imported = args.UserList ?? new List<ImportContact>();
                foreach (ImportContact contact in imported)
                {
                    contacts.RemoveAll(c => c.Email != null && string.Equals(c.Email, contact.Email, StringComparison.OrdinalIgnoreCase));
                    contacts.Add(contact);
                }
                ExchangeStore.Write(path, contacts);
                return new SyncUsersAnswer { Status = 200, Data = imported.Count + " contacts imported" };
            }
        }
    }
}
