// Stand-in for the SecureExchanges SDK's call answers (SecureExchangesSDK.Models.Answer), written from SESAR's call sites.
using SecureExchangesSDK.Models.Transport;
using System;
using System.Collections.Generic;

namespace SecureExchangesSDK.Models.Answer
{
    /// <summary>
    /// What every exchange-server call answers: an HTTP-like status (200 OK, 403, 404...) and a text.
    /// </summary>
    public class BaseAnswer
    {
        public int Status { get; set; }
        public string Data { get; set; }
    }

    public class CompleteNewSESARConfigRequestConfirmedAnswer : BaseAnswer
    {
        /// <summary>The JSON of Keys, RSA-encrypted with the caller's public key.</summary>
        public byte[] aesKeys { get; set; }
        /// <summary>The JSON of RestOfNewSESARConfig, AES-encrypted with those keys (Base64).</summary>
        public string SESARData { get; set; }
        public bool IsAESEncryptionEnable { get; set; }
    }

    public class GetBusinessMessenginKeysAnswer : BaseAnswer
    {
        public string XmlPublicMessengingFileKey { get; set; }
    }

    public class MultiRecipientAnswer : BaseAnswer
    {
        public List<RecipientAnswer> RecipientsAnswer { get; set; }
    }

    public class SendMessageAnswer : BaseAnswer
    {
        /// <summary>The recipient's address of the message.</summary>
        public string URL { get; set; }
    }

    public class RecipientAnswer
    {
        public SendMessageAnswer Answer { get; set; }
    }

    public class GetLogAnswer : BaseAnswer
    {
        public LogEntry Log { get; set; }
    }

    public class LogEntry
    {
        public string FromEmailAddress { get; set; }
    }

    public class GetRestoreRequestAnswer : BaseAnswer
    {
        public List<RestoreMessengingRequest> MessengingRequests { get; set; }
    }

    public class GetSESARLatestVersionAnswer : BaseAnswer
    {
        public string NewVersion { get; set; }
        public bool IsAutoUpdate { get; set; }
        public Guid NewVersionID { get; set; }
        /// <summary>The id of the caller's version when the server knows it, else Guid.Empty.</summary>
        public Guid CurrentVersionID { get; set; }
    }

    public class GetSESARResendSignatureRequestAnswer : BaseAnswer
    {
        public List<ResendSignatureManifestRequest> ResendSignatureManifestRequests { get; set; }
    }
}
