// Stand-in for the SecureExchanges SDK's MessageHelper: sending a message and reading it back by its URL, done
// against the exchange server's store (Server/ExchangeStore.cs).
using SecureExchangesSDK.Models.Answer;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Messenging;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SecureExchangesSDK.Helpers
{
    public static class MessageHelper
    {
        /// <summary>
        /// Stores the message with its files (FilesPath and FilesList) and answers one URL per recipient.
        /// A message sent with a MessengingSignResendID marks that signature-resend request as executed.
        /// </summary>
        public static MultiRecipientAnswer MultiRecipientMessage(MutliRecipientArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                if (args.RecipientsInformations == null || !args.RecipientsInformations.Any())
                {
                    return new MultiRecipientAnswer { Status = 400, Data = "No recipient" };
                }

                Guid messageId = Guid.NewGuid();
                string folder = Path.Combine(root, "messages", ExchangeStore.Name(messageId));
                StoredMessage message = new StoredMessage
                {
                    MessageID = messageId,
                    CreateOn = DateTime.UtcNow,
                    FromSerial = args.Serial,
                    FromEmailAddress = ExchangeStore.Read<AccountRecord>(Path.Combine(root, "accounts", ExchangeStore.Name(args.Serial) + ".json"))?.Email ?? ExchangeStore.Name(args.Serial),
                    Subject = args.Subject,
                    Body = args.Body,
                    Password = args.Password,
                    Recipients = args.RecipientsInformations.ConvertAll(r => new StoredRecipient { RecipientID = Guid.NewGuid(), Email = r.Email, Phone = r.Phone }),
                    Files = new List<FileMetaData>(),
                    SendMethod = args.SendMethod.ToString(),
                    NotifyOnRead = args.NotifyOnRead,
                    ShowSubject = args.ShowSubject,
                    OneTimePassword = args.OneTimePassword,
                    Culture = args.Culture,
                    MaxOpeningTime = args.MaxOpeningTime,
                    MinutesBeforeExpiration = args.MinutesBeforeExpiration,
                    ManifestID = args.ManifestID,
                    MessengingSignResendID = args.MessengingSignResendID,
                    CallBackParameters = args.CallBackParameters,
                    FileToSign = args.FileToSign
                };
                try
                {
                    foreach (string path in args.FilesPath ?? new List<string>())
                    {
                        AddFile(message, folder, Path.GetFileName(path), dest => File.Copy(path, dest));
                    }
                    foreach (FileArgs file in args.FilesList ?? new List<FileArgs>())
                    {
                        AddFile(message, folder, file.FileName, dest => File.WriteAllBytes(dest, file.Content));
                    }
                    ExchangeStore.Write(Path.Combine(folder, "message.json"), message);
                }
                catch
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                    throw;
                }

                if (args.MessengingSignResendID != Guid.Empty)
                {
                    MessengingHelper.WriteResendReport(root, args.Serial, new ResendSignatureManifestRequest
                    {
                        MessengingSignResendID = args.MessengingSignResendID,
                        ManifestID = args.ManifestID,
                        Status = MessengingSignResendStatus.Executed
                    });
                }

                string baseUrl = args.EndPointUri.AbsoluteUri.TrimEnd('/') + "/messages/" + ExchangeStore.Name(messageId) + "/";
                return new MultiRecipientAnswer
                {
                    Status = 200,
                    Data = "OK",
                    RecipientsAnswer = message.Recipients.ConvertAll(r => new RecipientAnswer
                    {
                        Answer = new SendMessageAnswer { Status = 200, Data = r.Email, URL = baseUrl + ExchangeStore.Name(r.RecipientID) }
                    })
                };
            }
        }

        private static void AddFile(StoredMessage message, string folder, string fileName, Action<string> write)
        {
            FileMetaData meta = new FileMetaData { FileMetaDataID = Guid.NewGuid(), RealFileName = fileName };
            meta.UniqueName = ExchangeStore.Name(meta.FileMetaDataID);
            string dest = ExchangeStore.PathOf(folder, "files", meta.UniqueName);
            write(dest);
            meta.FileHash = CryptoHelper.GetSHA512OfFile(dest);
            SignFilesRequired sign = message.FileToSign?.FirstOrDefault(s => string.Equals(s.SHA512, meta.FileHash, StringComparison.OrdinalIgnoreCase));
            if (sign != null)
            {
                meta.NeedSignature = true;
                meta.DoNotAppendCertificateToFile = sign.DoNotAppendCertificateToFile;
                meta.IsPKIFile = sign.IsPKIFile;
            }
            message.Files.Add(meta);
        }

        /// <summary>
        /// Reads the message at a recipient's URL: 404 when the store does not hold it, 403 when the password is
        /// wrong (a message sent without a password opens with any).
        /// </summary>
        public static GetMessageResponse GetMessage(GetMessageArgs args)
        {
            lock (ExchangeStore.Sync)
            {
                string root = ExchangeStore.Root(args.EndPointUri);
                Uri url;
                Guid messageId = Guid.Empty;
                Guid recipientId = Guid.Empty;
                if (Uri.TryCreate(args.SecureExchangesURL, UriKind.Absolute, out url) && url.Segments.Length >= 2)
                {
                    Guid.TryParse(url.Segments[url.Segments.Length - 2].TrimEnd('/'), out messageId);
                    Guid.TryParse(url.Segments[url.Segments.Length - 1], out recipientId);
                }
                string folder = Path.Combine(root, "messages", ExchangeStore.Name(messageId));
                StoredMessage message = messageId == Guid.Empty ? null : ExchangeStore.Read<StoredMessage>(Path.Combine(folder, "message.json"));
                StoredRecipient recipient = message?.Recipients?.FirstOrDefault(r => r.RecipientID == recipientId && recipientId != Guid.Empty);
                if (recipient == null)
                {
                    return new GetMessageResponse { Status = 404, Data = "Message not found" };
                }
                if (!string.IsNullOrEmpty(message.Password) && !string.Equals(message.Password, args.Password, StringComparison.Ordinal))
                {
                    return new GetMessageResponse { Status = 403, Data = "Wrong password" };
                }
                foreach (FileMetaData file in message.Files)
                {
                    file.DownloadURL = new Uri(Path.Combine(folder, "files", file.UniqueName)).AbsoluteUri;
                }
                return new GetMessageResponse
                {
                    Status = 200,
                    Data = "OK",
                    MessageId = message.MessageID,
                    Subject = message.Subject,
                    Message = message.Body,
                    FilesMetaData = new FilesMetaData { Files = message.Files },
                    OriginalRecipientInfo = new OriginalRecipientInfo { ContactInfo = recipient.Email, CreateOn = message.CreateOn },
                    Recipients = message.Recipients.ConvertAll(r => new RecipientManifest { TrackingID = r.RecipientID.ToString(), Email = r.Email, DateSent = message.CreateOn })
                };
            }
        }
    }
}
