// Stand-in for the SecureExchanges exchange server that the SDK talks to. The server is a folder on this machine
// (its "store"): a call's args.EndPointUri must be a file: URI whose local path is that folder, and the folder must
// exist; any other endpoint fails as an unreachable server does (System.Net.WebException). Each call reads and writes
// the store; nothing is canned. Used by MessageHelper, MessengingHelper, FileHelper, LogsHelper and ContactHelper.
//
// Store layout (JSON files, UTF-8; Guids as strings "0f8fad5b-d9cb-469f-a165-70867728950e" (lower case in the folder
// and file names the server writes); enums as names or numbers; <serial> = the instance's Serial):
//
// Placed by hand (or by a test) to make the server hand something out:
//   accounts/<serial>.json            {"Email": "...", "XmlPublicMessengingFileKey": "<RSAKeyValue>...</RSAKeyValue>"}
//                                     Email: the sender address GetLog answers for this serial's messages (else
//                                     the serial); XmlPublicMessengingFileKey: the business public files key that
//                                     GetBusinessMessenginKeys answers (404 when there is none). Both optional.
//   restore-requests/<serial>/<RestoreRequestID>.json
//                                     a restore request: a JSON array of {"Recipient": {"Email", "Phone"},
//                                     "TrackingID", "DelRefID", "FilesHash": [...], "MessageSubject",
//                                     "RestoreRequestID"} (RestoreRequestID may be left out: the file name is used).
//   resend-requests/<serial>/<MessengingSignResendID>.json
//                                     a signature-resend request: {"MessengingSignResendID", "TrackingID",
//                                     "ManifestID", "Status": "Pending", "CryptedPassword": null} (CryptedPassword:
//                                     Base64 of the password RSA-encrypted with the instance's public com key, or
//                                     null; MessengingSignResendID may be left out: the file name is used).
//   new-instances/<RequestId>.json    a new-instance request (RequestId = the .scfg file's name without extension):
//                                     {"Confirmed": true, "IsAESEncryptionEnable": false, "Serial", "APIUser",
//                                     "APIPswd", "SESAREmail"}. Absent or "Confirmed": false -> 404.
//   version.json                      the latest SESAR version: {"NewVersion": "2.0.0.0", "NewVersionID": "<guid>",
//                                     "IsAutoUpdate": true}. A caller whose version equals NewVersion is told its
//                                     CurrentVersionID is NewVersionID (no update); others get Guid.Empty (update
//                                     when IsAutoUpdate). Absent -> 404.
//
// Written by the server:
//   messages/<MessageID>/message.json a sent message (MultiRecipientMessage): sender serial and address, subject,
//                                     body, password, recipients (each with its RecipientID), files' metadata and
//                                     the other options. Recipient URL: <EndPointUri>/messages/<MessageID>/<RecipientID>.
//   messages/<MessageID>/files/<FileMetaDataID>
//                                     the message's files, plain copies (FileMetaData.UniqueName = that name).
//   messengings/<To serial>/<id>.json a kept messenging (CreateMessenging); GetMessenging hands it out once to that
//                                     serial with the same HashKey, then deletes the file.
//   resend-reports/<serial>/<MessengingSignResendID>.json
//                                     the request as SESAR reported it (SetResendSignatureAsExecutedRequest, with its
//                                     Status and Reason), or with Status "Executed" once a message is sent with that
//                                     MessengingSignResendID. A request with a report is no longer handed out,
//                                     unless the report's Status is "RetryLater".
//   restore-reports/<serial>/<RestoreRequestID>.json
//                                     {"RestoreRequestID", "ReportedOn", "RestoreRequestTrackingIDStatusList"}
//                                     (UpdateRestoreRequestStatus). A restore request with a report is no longer
//                                     handed out.
//   logs/<serial>.log                 one line per LogMessengingRequests: "<UTC time>\t<type>\tnotify=<bool>\t<text>".
//   contacts/<serial>.json            the contacts ImportUsers was given (JSON array of ImportContact; an import
//                                     replaces the contact with the same e-mail, ignoring case, and adds the others).
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SecureExchangesSDK.Models.Transport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace SecureExchangesSDK.Server
{
    internal static class ExchangeStore
    {
        /// <summary>Taken by every server call: one call at a time reads or writes the store.</summary>
        internal static readonly object Sync = new object();

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };

        /// <summary>
        /// The store's folder, or a WebException when the endpoint is not a file: URI of an existing folder.
        /// </summary>
        internal static string Root(Uri endPoint)
        {
            if (endPoint == null || !endPoint.IsAbsoluteUri || !endPoint.IsFile || !Directory.Exists(endPoint.LocalPath))
            {
                throw new WebException("Unable to connect to the remote server " + endPoint, WebExceptionStatus.ConnectFailure);
            }
            return endPoint.LocalPath;
        }

        internal static string Name(Guid id)
        {
            return id.ToString("D");
        }

        /// <summary>
        /// The path of a file in the store (its folder is created).
        /// </summary>
        internal static string PathOf(string root, params string[] parts)
        {
            string path = Path.Combine(new[] { root }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>
        /// The JSON files of a store folder, by name; none when the folder does not exist.
        /// </summary>
        internal static List<string> JsonFiles(string root, params string[] parts)
        {
            string folder = Path.Combine(new[] { root }.Concat(parts).ToArray());
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The object in a JSON file, or default when the file does not exist.
        /// </summary>
        internal static T Read<T>(string path)
        {
            if (!File.Exists(path))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Settings);
        }

        /// <summary>
        /// Writes the JSON of value through a temporary file, so that a reader never sees half a file.
        /// </summary>
        internal static void Write(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(value, Settings));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
        }

        /// <summary>
        /// A Guid taken from a file's name, Guid.Empty when the name is not one.
        /// </summary>
        internal static Guid IdFromFileName(string path)
        {
            Guid id;
            return Guid.TryParse(Path.GetFileNameWithoutExtension(path), out id) ? id : Guid.Empty;
        }
    }

    /// <summary>messages/&lt;MessageID&gt;/message.json</summary>
    internal class StoredMessage
    {
        public Guid MessageID { get; set; }
        public DateTime CreateOn { get; set; }
        public Guid FromSerial { get; set; }
        public string FromEmailAddress { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Password { get; set; }
        public List<StoredRecipient> Recipients { get; set; }
        public List<FileMetaData> Files { get; set; }
        public string SendMethod { get; set; }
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
    }

    internal class StoredRecipient
    {
        public Guid RecipientID { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    /// <summary>accounts/&lt;serial&gt;.json</summary>
    internal class AccountRecord
    {
        public string Email { get; set; }
        public string XmlPublicMessengingFileKey { get; set; }
    }

    /// <summary>new-instances/&lt;RequestId&gt;.json</summary>
    internal class NewInstanceRecord : RestOfNewSESARConfig
    {
        public bool Confirmed { get; set; }
        public bool IsAESEncryptionEnable { get; set; }
    }

    /// <summary>version.json</summary>
    internal class VersionRecord
    {
        public string NewVersion { get; set; }
        public Guid NewVersionID { get; set; }
        public bool IsAutoUpdate { get; set; }
    }
}
