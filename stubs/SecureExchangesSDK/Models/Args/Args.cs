// Stand-in for the SecureExchanges SDK's call arguments (SecureExchangesSDK.Models.Args), written from SESAR's call sites.
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Transport;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SecureExchangesSDK.Models.Args
{
    /// <summary>
    /// What every exchange-server call carries: the server's address and the caller's credentials.
    /// </summary>
    public class BaseAPIArgs
    {
        public Uri EndPointUri { get; set; }
        public Guid Serial { get; set; }
        public Guid ApiUser { get; set; }
        public Guid ApiPassword { get; set; }

        public BaseAPIArgs()
        {
        }

        public BaseAPIArgs(Uri endPointUri, Guid serial, Guid apiUser, Guid apiPassword)
        {
            EndPointUri = endPointUri;
            Serial = serial;
            ApiUser = apiUser;
            ApiPassword = apiPassword;
        }
    }

    public class CompleteNewSESARConfigRequestConfirmedArgs : BaseAPIArgs
    {
        public string InstanceHash { get; set; }
        public string RequestId { get; set; }
        /// <summary>The RSA public key the answer's AES keys are encrypted with.</summary>
        public RSAKeys PubComKey { get; set; }
    }

    public class CreateMessengingArgs : BaseAPIArgs
    {
        public SEMessenging Messenging { get; set; }
    }

    /// <summary>
    /// A file given by its content.
    /// </summary>
    public class FileArgs
    {
        public byte[] Content { get; }
        public string FileName { get; }
        public string MimeType { get; }

        public FileArgs(byte[] content, string fileName, string mimeType)
        {
            Content = content;
            FileName = fileName;
            MimeType = mimeType;
        }
    }

    public class GetBusinessMessenginKeysArgs : BaseAPIArgs
    {
        public GetBusinessMessenginKeysArgs(Uri endPointUri, Guid serial, Guid apiUser, Guid apiPassword)
            : base(endPointUri, serial, apiUser, apiPassword)
        {
        }
    }

    public class GetLogArgs : BaseAPIArgs
    {
        public Guid MessageID { get; set; }

        public GetLogArgs(Uri endPointUri, Guid serial, Guid apiUser, Guid apiPassword)
            : base(endPointUri, serial, apiUser, apiPassword)
        {
        }
    }

    /// <summary>
    /// Reads the message at a recipient's URL (SendMessageAnswer.URL) with the message's password.
    /// </summary>
    public class GetMessageArgs : BaseAPIArgs
    {
        public string SecureExchangesURL { get; set; }
        public string Password { get; set; }
    }

    public class GetMessengingArgs : BaseAPIArgs
    {
        public string HashKey { get; set; }
    }

    public class GetRestoreRequestArgs : BaseAPIArgs
    {
        public string XmlPrivateCOMKey { get; set; }
    }

    public class GetSESARLatestVersionArgs : BaseAPIArgs
    {
        public string HashKey { get; set; }
        public string version { get; set; }
        public Dictionary<SESARProcessExecution, Stopwatch> Monitoring { get; set; }
    }

    public class GetSESARResendSignatureRequestArgs : BaseAPIArgs
    {
        public string XmlPrivateCOMKey { get; set; }
    }

    public class ImportUsersArgs : BaseAPIArgs
    {
        public List<ImportContact> UserList { get; set; }

        public ImportUsersArgs(Uri endPointUri, Guid serial, Guid apiUser, Guid apiPassword)
            : base(endPointUri, serial, apiUser, apiPassword)
        {
        }
    }

    public class InitSesarArgs : BaseAPIArgs
    {
    }

    /// <summary>
    /// A message to one or more recipients (sic "Mutli"). Note the order: body before subject.
    /// </summary>
    public class MutliRecipientArgs : BaseAPIArgs
    {
        public List<RecipientInfo> RecipientsInformations { get; set; }
        public string Body { get; set; }
        public string Subject { get; set; }
        public string Password { get; set; }
        /// <summary>Files given by their content.</summary>
        public List<FileArgs> FilesList { get; set; }
        /// <summary>Files given by their path on this machine.</summary>
        public List<string> FilesPath { get; set; }
        public SendMethodEnum SendMethod { get; set; }
        public bool NotifyOnRead { get; set; }
        public bool ShowSubject { get; set; }
        public bool OneTimePassword { get; set; }
        public string Culture { get; set; }
        public int MaxOpeningTime { get; set; }
        public int MinutesBeforeExpiration { get; set; }
        public Guid ManifestID { get; set; }
        public Guid MessengingSignResendID { get; set; }
        public string CallBackParameters { get; set; }
        public List<SignFilesRequired> FileToSign { get; set; }

        public MutliRecipientArgs(Uri endPointUrl, Guid serial, Guid apiUser, Guid apiKey, List<RecipientInfo> recipientsInformations,
            string body, string subject, string password, List<FileArgs> filesList = null, SendMethodEnum sendMethod = SendMethodEnum.onlyEmail,
            bool notifyOnRead = false, bool showSubject = false, bool oneTimePassword = false, string culture = null,
            int maxOpeningTime = 0, int minutesBeforeExpiration = 0)
            : base(endPointUrl, serial, apiUser, apiKey)
        {
            RecipientsInformations = recipientsInformations;
            Body = body;
            Subject = subject;
            Password = password;
            FilesList = filesList;
            SendMethod = sendMethod;
            NotifyOnRead = notifyOnRead;
            ShowSubject = showSubject;
            OneTimePassword = oneTimePassword;
            Culture = culture;
            MaxOpeningTime = maxOpeningTime;
            MinutesBeforeExpiration = minutesBeforeExpiration;
        }
    }

    public class SetResendSignatureAsExecutedRequestArgs : BaseAPIArgs
    {
        public string XmlPrivateCOMKey { get; set; }
        public ResendSignatureManifestRequest ResendSignatureManifest { get; set; }
    }

    public class UpdateRestoreRequestStatusArgs : BaseAPIArgs
    {
        public List<RestoreRequestTrackingIDStatus> RestoreRequestTrackingIDStatusList { get; set; }
        public string XmlPrivateCOMKey { get; set; }
        public Guid RestoreRequestID { get; set; }
    }
}
