/*
 * Groups a list of per-recipient manifests with the serial used to send and the EmailFrom address.
 */
using SecureExchangesSDK.Models.Messenging;

using System.Collections.Generic;

namespace SESAR.Models
{
    public class OldManifest
    {
        public List<RecipientManifest> RecipientsManifest { get; set; }

        public string SerialUseToSent { get; set; }

        public string EmailFrom { get; set; }
    }
}
