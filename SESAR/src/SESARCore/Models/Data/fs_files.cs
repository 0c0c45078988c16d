using MongoDB.Bson;
using System;

namespace SESARCore.Models.Data
{
    /// <summary>A file stored in GridFS (bucket "fs"), named by the SHA-512 of its content.</summary>
    public class fs_files
    {
        public ObjectId Id { get; set; }

        /// <summary>SHA-512 of the original content.</summary>
        public string Filename { get; set; }

        /// <summary>Length stored: IV + compressed, encrypted content.</summary>
        public long Length { get; set; }

        public DateTime UploadDate { get; set; }

        public string ConfigName { get; set; }

        /// <summary>Name of the original file.</summary>
        public string FileName { get; set; }
    }
}
