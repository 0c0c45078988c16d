// Stand-in for the SecureExchanges SDK's FileHelper: downloads a read message's files (from the exchange server's
// store, see Server/ExchangeStore.cs) into a folder and checks their SHA-512; and gives a file extension's MIME type.
using SecureExchangesSDK.Models.Transport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace SecureExchangesSDK.Helpers
{
    public class FileHelper
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".json", "application/json" },
            { ".txt", "text/plain" },
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".xml", "application/xml" },
            { ".csv", "text/csv" },
            { ".pdf", "application/pdf" },
            { ".zip", "application/zip" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" }
        };

        /// <summary>A file could not be downloaded or its hash does not match.</summary>
        public event Action<DownloadedFileWithMetaData, Exception> DownloadFileError_event;
        /// <summary>(chunk, url, file name): never raised here, files are not downloaded in chunks.</summary>
#pragma warning disable CS0067
        public event Action<int, string, string> DownloadChunkErorr_Event;
#pragma warning restore CS0067
        /// <summary>A file is downloaded and checked.</summary>
        public event Action<DownloadedFileWithMetaData> DownloadFinish_event;
        /// <summary>Every file was tried.</summary>
        public event Action<List<DownloadedFileWithMetaData>> DownloadsFinish_event;

        /// <summary>
        /// The MIME type of an extension (".json"), application/octet-stream when unknown.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            string mimeType;
            return extension != null && MimeTypes.TryGetValue(extension, out mimeType) ? mimeType : "application/octet-stream";
        }

        /// <summary>
        /// Where each file goes: downloadPath\RealFileName; a name already taken in the list goes to downloadPath\n\RealFileName.
        /// </summary>
        public List<DownloadedFileWithMetaData> PrepareFileToDownload(FilesMetaData filesMetaData, string downloadPath)
        {
            List<DownloadedFileWithMetaData> files = new List<DownloadedFileWithMetaData>();
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileMetaData meta in filesMetaData?.Files ?? new List<FileMetaData>())
            {
                string path = Path.Combine(downloadPath, meta.RealFileName);
                for (int n = 1; !taken.Add(path); n++)
                {
                    path = Path.Combine(downloadPath, n.ToString(), meta.RealFileName);
                }
                files.Add(new DownloadedFileWithMetaData
                {
                    FileMetaDataID = meta.FileMetaDataID,
                    SHA512 = meta.FileHash,
                    FileName = meta.RealFileName,
                    FilePath = path,
                    FileState = State.Pending
                });
            }
            return files;
        }

        /// <summary>
        /// Copies each file to its FilePath and checks its SHA-512, one after the other; returns when all were tried.
        /// Raises DownloadFinish_event or DownloadFileError_event for each file, then DownloadsFinish_event.
        /// </summary>
        public void DownloadSecureFiles(FilesMetaData filesMetaData, List<DownloadedFileWithMetaData> files)
        {
            foreach (DownloadedFileWithMetaData file in files)
            {
                try
                {
                    FileMetaData meta = filesMetaData?.Files?.Find(m => m.FileMetaDataID == file.FileMetaDataID);
                    if (meta == null || string.IsNullOrEmpty(meta.DownloadURL))
                    {
                        throw new InvalidOperationException("No download address for the file " + file.FileName);
                    }
                    Uri source = new Uri(meta.DownloadURL);
                    if (!source.IsFile || !File.Exists(source.LocalPath))
                    {
                        throw new WebException("Unable to download " + meta.DownloadURL, WebExceptionStatus.ConnectFailure);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(file.FilePath));
                    File.Copy(source.LocalPath, file.FilePath, true);
                    string hash = CryptoHelper.GetSHA512OfFile(file.FilePath);
                    if (!string.Equals(hash, file.SHA512, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file.FilePath);
                        throw new InvalidDataException("The SHA-512 of " + file.FileName + " is " + hash + ", expected " + file.SHA512);
                    }
                    file.Success = true;
                    file.Uncrypted = true;
                    file.FileState = State.Success;
                }
                catch (Exception ex)
                {
                    file.Success = false;
                    file.FileState = State.Error;
                    DownloadFileError_event?.Invoke(file, ex);
                    continue;
                }
                DownloadFinish_event?.Invoke(file);
            }
            DownloadsFinish_event?.Invoke(files);
        }
    }
}
