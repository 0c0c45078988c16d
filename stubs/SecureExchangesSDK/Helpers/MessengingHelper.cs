// Stand-in for the SecureExchanges SDK's MessengingHelper: the exchange server's messenging, restore, resend,
// new-instance, version and log calls, done against the server's store (Server/ExchangeStore.cs).
using Newtonsoft.Json;
using SecureExchangesSDK.Models.Answer;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.SecureExchanges;
using SecureExchangesSDK.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SecureExchangesSDK.Helpers
{
    public static class MessengingHelper
    {
        /// <summary>
        /// Keeps the messenging for its To serial until GetMessenging hands it out.
        /// </summary>
        public static BaseAnswer CreateMessenging(CreateMessengingArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                SEMessenging messenging = args.Messenging;
                if (messenging == null)
                {
                    return new BaseAnswer { Status = 400, Data = "No messenging" };
                }
                if (messenging.CreateDate == default(DateTime))
                {
                    messenging.CreateDate = DateTime.UtcNow;
                }
                ExchangeStore.Write(ExchangeStore.PathOf(root, "messengings", ExchangeStore.Name(messenging.To), ExchangeStore.Name(Guid.NewGuid()) + ".json"), messenging);
                return new BaseAnswer { Status = 200, Data = "OK" };
            }
        }

        /// <summary>
        /// Hands out, once, every messenging kept for the caller's serial whose HashKey is the caller's.
        /// </summary>
        public static GetMessengingResponse GetMessenging(GetMessengingArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                List<SEMessenging> messengings = new List<SEMessenging>();
                foreach (string file in ExchangeStore.JsonFiles(root, "messengings", ExchangeStore.Name(args.Serial)))
                {
                    SEMessenging messenging = ExchangeStore.Read<SEMessenging>(file);
                    if (messenging != null && string.Equals(messenging.HashKey, args.HashKey, StringComparison.Ordinal))
                    {
                        messengings.Add(messenging);
                        File.Delete(file);
                    }
                }
                return new GetMessengingResponse { Status = 200, Data = messengings.Count + " messengings", Messengings = messengings };
            }
        }

        public static InitSesarResponse InitializeSesar(InitSesarArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                ExchangeStore.Root(args.EndPointUri);
                return new InitSesarResponse { Status = 200, Data = "OK", ExceptionNotificationBags = new NotificationBags() };
            }
        }

        public static GetBusinessMessenginKeysAnswer GetBusinessMessenginKeys(GetBusinessMessenginKeysArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                AccountRecord account = ExchangeStore.Read<AccountRecord>(Path.Combine(root, "accounts", ExchangeStore.Name(args.Serial) + ".json"));
                if (string.IsNullOrEmpty(account?.XmlPublicMessengingFileKey))
                {
                    return new GetBusinessMessenginKeysAnswer { Status = 404, Data = "No business key for this serial" };
                }
                return new GetBusinessMessenginKeysAnswer { Status = 200, Data = "OK", XmlPublicMessengingFileKey = account.XmlPublicMessengingFileKey };
            }
        }

        /// <summary>
        /// The signature-resend requests placed for the caller's serial that have no report (or a RetryLater one).
        /// </summary>
        public static GetSESARResendSignatureRequestAnswer GetResendSignatureRequest(GetSESARResendSignatureRequestArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                string serial = ExchangeStore.Name(args.Serial);
                List<ResendSignatureManifestRequest> requests = new List<ResendSignatureManifestRequest>();
                foreach (string file in ExchangeStore.JsonFiles(root, "resend-requests", serial))
                {
                    ResendSignatureManifestRequest request = ExchangeStore.Read<ResendSignatureManifestRequest>(file);
                    if (request == null)
                    {
                        continue;
                    }
                    if (request.MessengingSignResendID == Guid.Empty)
                    {
                        request.MessengingSignResendID = ExchangeStore.IdFromFileName(file);
                    }
                    ResendSignatureManifestRequest report = ExchangeStore.Read<ResendSignatureManifestRequest>(Path.Combine(root, "resend-reports", serial, ExchangeStore.Name(request.MessengingSignResendID) + ".json"));
                    if (report == null || report.Status == MessengingSignResendStatus.RetryLater)
                    {
                        requests.Add(request);
                    }
                }
                return new GetSESARResendSignatureRequestAnswer { Status = 200, Data = requests.Count + " requests", ResendSignatureManifestRequests = requests };
            }
        }

        /// <summary>
        /// Records the request as SESAR reports it back (its Status and Reason).
        /// </summary>
        public static BaseAnswer SetResendSignatureAsExecutedRequest(SetResendSignatureAsExecutedRequestArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                ResendSignatureManifestRequest request = args.ResendSignatureManifest;
                if (request == null || request.MessengingSignResendID == Guid.Empty)
                {
                    return new BaseAnswer { Status = 400, Data = "No resend request" };
                }
                WriteResendReport(root, args.Serial, request);
                return new BaseAnswer { Status = 200, Data = "OK" };
            }
        }

        internal static void WriteResendReport(string root, Guid serial, ResendSignatureManifestRequest request)
        {
            ExchangeStore.Write(ExchangeStore.PathOf(root, "resend-reports", ExchangeStore.Name(serial), ExchangeStore.Name(request.MessengingSignResendID) + ".json"), request);
        }

        /// <summary>
        /// The restore requests placed for the caller's serial that have no report yet.
        /// </summary>
        public static GetRestoreRequestAnswer GetRestoreRequest(GetRestoreRequestArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                string serial = ExchangeStore.Name(args.Serial);
                List<RestoreMessengingRequest> requests = new List<RestoreMessengingRequest>();
                foreach (string file in ExchangeStore.JsonFiles(root, "restore-requests", serial))
                {
                    List<RestoreMessengingRequest> placed = ExchangeStore.Read<List<RestoreMessengingRequest>>(file) ?? new List<RestoreMessengingRequest>();
                    foreach (RestoreMessengingRequest request in placed)
                    {
                        if (request.RestoreRequestID == Guid.Empty)
                        {
                            request.RestoreRequestID = ExchangeStore.IdFromFileName(file);
                        }
                        if (!File.Exists(Path.Combine(root, "restore-reports", serial, ExchangeStore.Name(request.RestoreRequestID) + ".json")))
                        {
                            requests.Add(request);
                        }
                    }
                }
                return new GetRestoreRequestAnswer { Status = 200, Data = requests.Count + " requests", MessengingRequests = requests };
            }
        }

        /// <summary>
        /// Records the statuses SESAR reports for a restore request.
        /// </summary>
        public static BaseAnswer UpdateRestoreRequestStatus(UpdateRestoreRequestStatusArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                ExchangeStore.Write(ExchangeStore.PathOf(root, "restore-reports", ExchangeStore.Name(args.Serial), ExchangeStore.Name(args.RestoreRequestID) + ".json"),
                    new { args.RestoreRequestID, ReportedOn = DateTime.UtcNow, args.RestoreRequestTrackingIDStatusList });
                return new BaseAnswer { Status = 200, Data = "OK" };
            }
        }

        /// <summary>
        /// For a confirmed new-instance request: its account data, AES-encrypted (SESARData), and the AES keys
        /// (JSON of Keys) RSA-encrypted with args.PubComKey (aesKeys). 404 when the request is not held as confirmed.
        /// </summary>
        public static CompleteNewSESARConfigRequestConfirmedAnswer CompleteNewSESARConfigRequestConfirmed(CompleteNewSESARConfigRequestConfirmedArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                NewInstanceRecord record = null;
                if (!string.IsNullOrEmpty(args.RequestId) && args.RequestId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                {
                    record = ExchangeStore.Read<NewInstanceRecord>(Path.Combine(root, "new-instances", args.RequestId + ".json"));
                }
                if (record == null || !record.Confirmed)
                {
                    return new CompleteNewSESARConfigRequestConfirmedAnswer { Status = 404, Data = "The request " + args.RequestId + " is not confirmed" };
                }
                if (string.IsNullOrEmpty(args.PubComKey?.XmlPublicKey))
                {
                    return new CompleteNewSESARConfigRequestConfirmedAnswer { Status = 400, Data = "No public key" };
                }
                RestOfNewSESARConfig data = new RestOfNewSESARConfig { Serial = record.Serial, APIUser = record.APIUser, APIPswd = record.APIPswd, SESAREmail = record.SESAREmail };
                Keys keys = CryptoHelper.GenerateAESKeys();
                return new CompleteNewSESARConfigRequestConfirmedAnswer
                {
                    Status = 200,
                    Data = "OK",
                    SESARData = CryptoHelper.EncryptStringToB64(JsonConvert.SerializeObject(data), keys.Key, keys.IV),
                    aesKeys = CryptoHelper.EncryptRSAContent(args.PubComKey.XmlPublicKey, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(keys)), true),
                    IsAESEncryptionEnable = record.IsAESEncryptionEnable
                };
            }
        }

        public static GetSESARLatestVersionAnswer GetSESARLatestVersion(GetSESARLatestVersionArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                VersionRecord record = ExchangeStore.Read<VersionRecord>(Path.Combine(root, "version.json"));
                if (record == null)
                {
                    return new GetSESARLatestVersionAnswer { Status = 404, Data = "No version record" };
                }
                return new GetSESARLatestVersionAnswer
                {
                    Status = 200,
                    Data = "OK",
                    NewVersion = record.NewVersion,
                    NewVersionID = record.NewVersionID,
                    IsAutoUpdate = record.IsAutoUpdate,
                    CurrentVersionID = string.Equals(args.version, record.NewVersion, StringComparison.Ordinal) ? record.NewVersionID : Guid.Empty
                };
            }
        }

        /// <summary>
        /// Appends a line to the serial's log on the server. The work is done before the (completed) task is returned.
        /// </summary>
        public static Task LogMessengingRequests(string message, MessengingLogRequestType type, NotificationBags notificationBags, BaseAPIArgs args, bool notifyContact)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                string line = DateTime.UtcNow.ToString("o") + "\t" + type + "\tnotify=" + notifyContact + "\t" + (message ?? "").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine;
                File.AppendAllText(ExchangeStore.PathOf(root, "logs", ExchangeStore.Name(args.Serial) + ".log"), line);
                return Task.CompletedTask;
            }
        }
    }
}
