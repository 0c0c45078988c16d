using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SESARCore.Config
{
    /// <summary>
    /// The instances file (instance.json): a JSON array of entries shaped like SESAR.Config.Instance
    /// { "Name", "Config" | "CryptedConfig" }. The current form of an entry is
    /// "CryptedConfig": "DPAPI:" + Base64 of the configuration JSON (UTF-8) protected with Windows
    /// DPAPI (CurrentUser). Load converts the plain form ("Config") to it.
    /// The file is always saved through working copies: the new content is written to
    /// "&lt;file&gt;.writing", the old file is renamed "&lt;file&gt;.replaced", the working copy takes its
    /// place and the old one is deleted; a save interrupted at any step is finished or undone at the
    /// next Load / AddOrUpdate.
    /// </summary>
    public class InstanceConfigFile
    {
        public const string ProtectedPrefix = "DPAPI:";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly object _sync = new object();
        private readonly Func<string, Exception> _validateConfigJson;
        private readonly Action<string> _log;

        public string FilePath { get; }

        public string WritingPath => FilePath + ".writing";

        public string ReplacedPath => FilePath + ".replaced";

        public InstanceConfigFile(string path, Func<string, Exception> validateConfigJson, Action<string> log)
        {
            FilePath = path;
            _validateConfigJson = validateConfigJson;
            _log = log;
        }

        /// <summary>
        /// Reads every entry, opens and validates it, converts the opened Version1/Version2 entries
        /// to Version3 and saves the file when one was converted. An entry that cannot be opened is
        /// kept as it is.
        /// </summary>
        public InstanceConfigLoadResult Load()
        {
            InstanceConfigLoadResult result = new InstanceConfigLoadResult();
            lock (_sync)
            {
                result.RecoveryError = Recover();
                try
                {
                    result.FileExists = File.Exists(FilePath);
                    if (!result.FileExists)
                    {
                        return result;
                    }

                    JArray entries;
                    try
                    {
                        entries = ReadEntries();
                    }
                    catch (Exception ex)
                    {
                        result.FileError = ex;
                        return result;
                    }

                    bool converted = false;
                    foreach (JToken token in entries)
                    {
                        InstanceConfigEntry entry = OpenEntry(token as JObject);
                        result.Entries.Add(entry);
                        if (entry.ConfigJson != null && entry.SourceFormat != InstanceConfigFormat.Version3)
                        {
                            try
                            {
                                JObject obj = (JObject)token;
                                obj["CryptedConfig"] = Protect(entry.ConfigJson);
                                obj.Remove("Config");
                                converted = true;
                            }
                            catch (Exception ex)
                            {
                                entry.ProtectError = ex;
                            }
                        }
                    }

                    if (converted)
                    {
                        result.RewriteError = Write(entries);
                        result.FileRewritten = result.RewriteError == null;
                    }
                }
                catch (Exception ex)
                {
                    result.FileError = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Adds the entry of this name, or replaces it, in the current form (Version3), and saves
        /// the file safely.
        /// </summary>
        /// <returns>The error, null when the file was saved.</returns>
        public Exception AddOrUpdate(string name, string configJson)
        {
            lock (_sync)
            {
                try
                {
                    Exception recoveryError = Recover();
                    if (recoveryError != null)
                    {
                        return recoveryError;
                    }

                    JArray entries = File.Exists(FilePath) ? ReadEntries() : new JArray();
                    JObject entry = new JObject();
                    entry["Name"] = name;
                    entry["CryptedConfig"] = Protect(configJson);

                    JToken existing = null;
                    foreach (JToken token in entries)
                    {
                        if (token is JObject obj && obj["Name"]?.Type == JTokenType.String && (string)obj["Name"] == name)
                        {
                            existing = token;
                            break;
                        }
                    }
                    if (existing != null)
                    {
                        existing.Replace(entry);
                    }
                    else
                    {
                        entries.Add(entry);
                    }
                    return Write(entries);
                }
                catch (Exception ex)
                {
                    return ex;
                }
            }
        }

        /// <summary>
        /// Opens a "CryptedConfig" value that is not in the current form. This file knows only the
        /// current form: LegacyInstanceConfigFile reads the earlier one.
        /// </summary>
        protected virtual string OpenEarlierForm(string cryptedConfig)
        {
            throw new NotSupportedException("The CryptedConfig value is not in the protected format.");
        }

        protected void Log(string message)
        {
            try
            {
                _log?.Invoke(message);
            }
            catch (Exception)
            {
                // A failing log must not stop the load.
            }
        }

        private InstanceConfigEntry OpenEntry(JObject obj)
        {
            InstanceConfigEntry entry = new InstanceConfigEntry();
            if (obj == null)
            {
                entry.OpenError = new InvalidDataException("The entry is not a JSON object.");
                return entry;
            }

            JToken name = obj["Name"];
            entry.Name = name != null && name.Type == JTokenType.String ? (string)name : null;
            JToken config = obj["Config"];
            JToken crypted = obj["CryptedConfig"];
            string cryptedValue = crypted != null && crypted.Type == JTokenType.String ? (string)crypted : null;

            try
            {
                string json;
                if (config != null && config.Type == JTokenType.Object)
                {
                    // A plain Config is the administrator's latest word: it wins over a CryptedConfig.
                    entry.SourceFormat = InstanceConfigFormat.Version1;
                    json = config.ToString(Formatting.None);
                }
                else if (!string.IsNullOrEmpty(cryptedValue))
                {
                    if (cryptedValue.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
                    {
                        entry.SourceFormat = InstanceConfigFormat.Version3;
                        json = Unprotect(cryptedValue);
                    }
                    else
                    {
                        entry.SourceFormat = InstanceConfigFormat.Version2;
                        json = OpenEarlierForm(cryptedValue);
                    }
                }
                else
                {
                    entry.OpenError = new InvalidDataException("The entry has neither Config nor CryptedConfig.");
                    return entry;
                }

                Exception invalid = _validateConfigJson != null ? _validateConfigJson(json) : null;
                if (invalid != null)
                {
                    entry.OpenError = invalid;
                    return entry;
                }
                entry.ConfigJson = json;
            }
            catch (Exception ex)
            {
                entry.OpenError = ex;
            }
            return entry;
        }

        private static string Protect(string json)
        {
            byte[] protectedBytes = ProtectedData.Protect(Utf8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(protectedBytes);
        }

        private static string Unprotect(string value)
        {
            byte[] protectedBytes = Convert.FromBase64String(value.Substring(ProtectedPrefix.Length));
            return Utf8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
        }

        private JArray ReadEntries()
        {
            return Parse(File.ReadAllText(FilePath, Utf8));
        }

        private static JArray Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JArray();
            }
            // Dates are kept as written: an entry left untouched is saved back unchanged.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                JToken token = JToken.ReadFrom(reader);
                JArray array = token as JArray;
                if (array == null)
                {
                    throw new InvalidDataException("The instances file is not a JSON array.");
                }
                return array;
            }
        }

        /// <summary>Saves the entries through the working copies. Returns the error, null on success.</summary>
        private Exception Write(JArray entries)
        {
            try
            {
                using (FileStream stream = new FileStream(WritingPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] content = Utf8.GetBytes(entries.ToString(Formatting.Indented));
                    stream.Write(content, 0, content.Length);
                    stream.Flush(true);
                }
            }
            catch (Exception ex)
            {
                TryDelete(WritingPath);
                return ex;
            }

            bool moved = false;
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Move(FilePath, ReplacedPath);
                    moved = true;
                }
                File.Move(WritingPath, FilePath);
            }
            catch (Exception ex)
            {
                // Put the previous content back; what cannot be undone here is done by the next Recover.
                if (moved && !File.Exists(FilePath))
                {
                    try
                    {
                        File.Move(ReplacedPath, FilePath);
                    }
                    catch (Exception)
                    {
                    }
                }
                TryDelete(WritingPath);
                return ex;
            }

            if (moved && !TryDelete(ReplacedPath))
            {
                Log($"The previous content of {FilePath} remains in {ReplacedPath}: it will be removed at the next start.");
            }
            return null;
        }

        /// <summary>
        /// Finishes or undoes a save that was interrupted, from the working copies left beside the file.
        /// </summary>
        private Exception Recover()
        {
            try
            {
                bool writing = File.Exists(WritingPath);
                bool replaced = File.Exists(ReplacedPath);
                if (!writing && !replaced)
                {
                    return null;
                }

                if (File.Exists(FilePath))
                {
                    // Stopped while writing the working copy (the file was not replaced yet), or
                    // after the replacement, before the old copy was deleted: the file is current.
                    if (writing)
                    {
                        File.Delete(WritingPath);
                    }
                    if (replaced)
                    {
                        File.Delete(ReplacedPath);
                    }
                    Log($"The working copies of an interrupted save of {FilePath} were removed.");
                }
                else if (writing && replaced)
                {
                    // Stopped between the two renames: the working copy was complete.
                    File.Move(WritingPath, FilePath);
                    File.Delete(ReplacedPath);
                    Log($"The interrupted save of {FilePath} was completed from {WritingPath}.");
                }
                else if (replaced)
                {
                    File.Move(ReplacedPath, FilePath);
                    Log($"{FilePath} was restored from {ReplacedPath}.");
                }
                else
                {
                    // First save of the file interrupted: the working copy is kept only when it is complete.
                    bool complete;
                    try
                    {
                        Parse(File.ReadAllText(WritingPath, Utf8));
                        complete = true;
                    }
                    catch (JsonException)
                    {
                        complete = false;
                    }
                    catch (InvalidDataException)
                    {
                        complete = false;
                    }
                    if (complete)
                    {
                        File.Move(WritingPath, FilePath);
                        Log($"The interrupted save of {FilePath} was completed from {WritingPath}.");
                    }
                    else
                    {
                        File.Delete(WritingPath);
                        Log($"The incomplete working copy {WritingPath} was removed.");
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static bool TryDelete(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
