using System;
using System.Collections.Generic;

namespace SESARCore.Config
{
    /// <summary>Form in which an entry of the instances file holds its configuration.</summary>
    public enum InstanceConfigFormat
    {
        /// <summary>Neither Config nor CryptedConfig.</summary>
        Unknown = 0,
        /// <summary>Plain "Config" object.</summary>
        Version1 = 1,
        /// <summary>"CryptedConfig" in the earlier form (see LegacyInstanceConfigFile).</summary>
        Version2 = 2,
        /// <summary>"CryptedConfig" protected with Windows DPAPI (CurrentUser): the current form.</summary>
        Version3 = 3
    }

    /// <summary>One instance of the instances file, as it was read.</summary>
    public class InstanceConfigEntry
    {
        public string Name { get; internal set; }

        /// <summary>The form found in the file.</summary>
        public InstanceConfigFormat SourceFormat { get; internal set; }

        /// <summary>The configuration JSON, validated; null when the entry could not be opened.</summary>
        public string ConfigJson { get; internal set; }

        /// <summary>Why the entry could not be opened (its entry is left untouched in the file).</summary>
        public Exception OpenError { get; internal set; }

        /// <summary>Why an opened Version1/Version2 entry could not be converted to Version3.</summary>
        public Exception ProtectError { get; internal set; }
    }

    /// <summary>Result of InstanceConfigFile.Load: errors are reported here, never thrown.</summary>
    public class InstanceConfigLoadResult
    {
        /// <summary>The working copies (.writing, .replaced) of an interrupted save could not be cleaned.</summary>
        public Exception RecoveryError { get; internal set; }

        public bool FileExists { get; internal set; }

        /// <summary>The file exists but could not be read as a JSON array of instances.</summary>
        public Exception FileError { get; internal set; }

        public List<InstanceConfigEntry> Entries { get; } = new List<InstanceConfigEntry>();

        /// <summary>The converted entries could not be saved; the file keeps its previous content.</summary>
        public Exception RewriteError { get; internal set; }

        /// <summary>Entries were converted to Version3 and the file was saved.</summary>
        public bool FileRewritten { get; internal set; }
    }
}
