// Stand-in for the SecureExchanges SDK's transport models (SecureExchangesSDK.Models.Transport), written from SESAR's
// call sites. Keys and RSAKeys are in their own files.
using SecureExchangesSDK.Models.Answer;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Messenging;
using System;
using System.Collections.Generic;

namespace SecureExchangesSDK.Models.Transport
{
    /// <summary>
    /// A CallBackObject's JSON, AES-encrypted (Base64), with the hash of the key that encrypted it.
    /// </summary>
    public class CallBackCryptedObject
    {
        public string CallBackObject { get; set; }
        public string HashKey { get; set; }
    }

    public class CallBackObject
    {
        public string SecureExchangesURL { get; set; }
        public string CallBackParameters { get; set; }
        public string Password { get; set; }
    }

    public enum State
    {
        Pending,
        Success,
        Error
    }

    /// <summary>
    /// One file of a message as FileHelper downloads it: where it goes and how it went.
    /// </summary>
    public class DownloadedFileWithMetaData
    {
        /// <summary>The file's FileMetaData.FileMetaDataID.</summary>
        public Guid FileMetaDataID { get; set; }
        /// <summary>The expected SHA-512 (FileMetaData.FileHash).</summary>
        public string SHA512 { get; set; }
        public State FileState { get; set; }
        public bool Uncrypted { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public bool Success { get; set; }
    }

    public class FileMetaData
    {
        public Guid FileMetaDataID { get; set; }
        public string RealFileName { get; set; }
        /// <summary>SHA-512 of the plain file (CryptoHelper.GetSHA512OfFile).</summary>
        public string FileHash { get; set; }
        public string UniqueName { get; set; }
        public bool NeedSignature { get; set; }
        public bool DoNotAppendCertificateToFile { get; set; }
        public bool IsPKIFile { get; set; }
        /// <summary>Where FileHelper downloads the file from (a file: URI in the server's store).</summary>
        public string DownloadURL { get; set; }
    }

    public class FilesMetaData
    {
        public List<FileMetaData> Files { get; set; }
    }

    /// <summary>
    /// A message as a recipient reads it (MessageHelper.GetMessage).
    /// </summary>
    public class GetMessageResponse : BaseAnswer
    {
        public Guid MessageId { get; set; }
        public string Subject { get; set; }
        /// <summary>The body.</summary>
        public string Message { get; set; }
        public FilesMetaData FilesMetaData { get; set; }
        /// <summary>The recipient the URL belongs to (ContactInfo = e-mail) and when the message was sent (CreateOn, UTC).</summary>
        public OriginalRecipientInfo OriginalRecipientInfo { get; set; }
        /// <summary>The message's recipients, each with its tracking ID (its RecipientID) and when it was sent.</summary>
        public List<RecipientManifest> Recipients { get; set; }
    }

    public class GetMessengingResponse : BaseAnswer
    {
        public List<SEMessenging> Messengings { get; set; }
    }

    public class ImportContact
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string PostalCode { get; set; }
        public string CustomerID { get; set; }
        public string PlanID { get; set; }
        public string UserTimeZone { get; set; }
        public string DefaultSMSCountry { get; set; }
    }

    public class InitSesarResponse : BaseAnswer
    {
        public NotificationBags ExceptionNotificationBags { get; set; }
    }

    /// <summary>
    /// Licence data (read from JSON; SESAR uses none of its members).
    /// </summary>
    public class Licence
    {
    }

    /// <summary>
    /// What the server hands SESAR at start for its online notifications (opaque to SESAR).
    /// </summary>
    public class NotificationBags
    {
    }

    public class RecipientInfo
    {
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class ResendSignatureManifestRequest
    {
        public Guid MessengingSignResendID { get; set; }
        public MessengingSignResendStatus Status { get; set; }
        public Guid TrackingID { get; set; }
        public Guid ManifestID { get; set; }
        /// <summary>The message's password, RSA-encrypted with SESAR's public com key (Base64); null or "null" = none.</summary>
        public string CryptedPassword { get; set; }
        /// <summary>Why the request failed, when SESAR reports it as failed.</summary>
        public string Reason { get; set; }
    }

    /// <summary>
    /// The account data of a new instance (CompleteNewSESARConfigRequestConfirmed).
    /// </summary>
    public class RestOfNewSESARConfig
    {
        public Guid Serial { get; set; }
        public Guid APIUser { get; set; }
        public Guid APIPswd { get; set; }
        public string SESAREmail { get; set; }
    }

    public class RestoreMessengingRequest
    {
        public Guid RestoreRequestID { get; set; }
        public RecipientInfo Recipient { get; set; }
        public Guid TrackingID { get; set; }
        public Guid DelRefID { get; set; }
        public List<string> FilesHash { get; set; }
        public string MessageSubject { get; set; }
    }

    public class RestoreRequestTrackingIDStatus
    {
        public Guid TrackingID { get; set; }
        public RestoreRequestStatus Status { get; set; }
    }

    /// <summary>
    /// A messenging: a short message from one SESAR to another (a sent message's encrypted callback).
    /// </summary>
    public class SEMessenging
    {
        public Guid From { get; set; }
        public Guid To { get; set; }
        public string HashKey { get; set; }
        public string Message { get; set; }
        public string CryptedAESKeyWithPublicKeyComMessenging { get; set; }
        public string CryptedAESKeyWithPublicKeyFileMessenging { get; set; }
        public string CryptedRootDirectory { get; set; }
        public bool IsReply { get; set; }
        public string CryptedFromEmailAddress { get; set; }
        public string CryptedToEmailAddress { get; set; }
        public DateTime CreateDate { get; set; }
        public string SecureTransportTrackingRecipientList { get; set; }
    }

    public class SesarWebHook
    {
        public string CryptedObject { get; set; }
        public string HashKey { get; set; }
    }

    public class SignFilesRequired
    {
        public string SHA512 { get; set; }
        public bool DoNotAppendCertificateToFile { get; set; }
        public bool IsPKIFile { get; set; }
        public string PreviousFileID { get; set; }
    }

    public class SyncUsersAnswer : BaseAnswer
    {
    }
}
