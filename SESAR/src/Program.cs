/*
 * Runs a set of configured instances, either once or on a schedule inside a Windows service, and
 * holds the helpers those instances need. Main starts a monthly trace log and loads every instance
 * configuration from instance.json beside the executable through the lazily created instances file
 * object. It then hands the instances with RefreshInterval <= 0 to Start for a single run and the
 * others to the service host. Other helpers add a new instance from two installer files by
 * completing the request with the remote API, sending a backup of all instances by secure message,
 * and saving the result. ExecuteMigrationOfDirectory walks message folders recursively and moves
 * each one into the database.
 */
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Answer;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Messenging;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.SecureExchanges;
using SESAR.Config;
using SESAR.Helpers;
using SESARCore.Config;
using SESARCore.Manager;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace SESAR
{
    public partial class Program
    {
        #region Constants

        // Message file names used when migrating a message folder.
        private const string _manifestFileName = "manifest.json";
        private const string _emailSentFileName = "EmailSent.html";
        private const string _keySekFileName = "key.sek";

        private const string _encryptionMigrationFileName = "MigrationDone.seem";

        private const string KeyNotMatchDir = "KeyNotMatch";

        // Hard limit for a restore download.
        private const long _maxRestoreSize = 2684354560L; // 2.5 GB Max

        private const int _indexScanFlushThreshold = 500;
        private const int _indexWriteErrorsBeforeNotice = 20;

        public const string ServiceName = "SESAR(Secure Exchanges Send And Receive)";

        #endregion
        /// <summary>
        /// Folder of the executable's configuration file, so instance.json and ws_instances sit
        /// next to it. When GetDirectoryName returns null the result is an empty string, and the
        /// paths built from it then start with a bare backslash.
        /// </summary>
        private static string ApplicationPath
        {
            get
            {
                return Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath) ?? "";
            }
        }
        private static string InstancesPath
        {
            get
            {
                // Joined with a literal backslash rather than Path.Combine, so the path is
                // Windows-shaped.
                return ApplicationPath + "\\instance.json";
            }
        }
        public static string WsInstancesDir
        {
            get
            {
                return ApplicationPath + "\\ws_instances";
            }
        }
        private static string NewConfigPath
        {
            get
            {
                // The folder is created on every read, so a caller that tests Directory.Exists on
                // this value always sees it present.
                string newConfigPath = Path.Combine(GetInstallerPath(), "NewInstance");
                if (!Directory.Exists(newConfigPath))
                {
                    Directory.CreateDirectory(newConfigPath);
                }
                return newConfigPath;
            }
        }
        public static Uri EndPointURI
        {
            get
            {
                // AppSettings is a NameValueCollection with case-insensitive keys, so the check
                // and the read reach the same setting despite the different casing.
                if (ConfigurationManager.AppSettings["EndpointURI"] != null)
                {
                    return new Uri(ConfigurationManager.AppSettings["EndPointURI"].ToString());
                }
                else
                {
                    // When no setting is present, the endpoint falls back to the built-in public
                    // API address.
                    return new Uri("https://www.secure-exchanges.com/_api/0217/0217.asmx");
                }
            }
        }

        #region Arguments

        /// <summary>
        /// Affiche le message d'arguments
        /// </summary>
        private static void WriteHelp()
        {
            Console.WriteLine("Parameter must be prefix with a - or /. Parameters are. ie: SESAR.exe -s \"my subject\"");
            Console.WriteLine("-s : Subject");
            Console.WriteLine("-v : true or false;  Verbose mobe");
        }

        /// <summary>
        /// Analyse le argument passe lors du call de la console
        /// </summary>
        /// <returns></returns>
        private static bool ParseArguments(string[] args)
        {
            // A lone -h or /h prints the help and returns false, before the pair check runs.
            if (args.Length == 1)
            {
                string p = args[0];
                if (p == "-h" || p == "/h")
                {
                    WriteHelp();
                    return false;
                }
            }
            // Arguments must come in name/value pairs. For example, three arguments fail here,
            // while zero arguments pass and the method returns true.
            if (args.Length != 0 && args.Length % 2 != 0)
            {
                Console.WriteLine("Missing parameters");
                WriteHelp();
                return false; //        ' Paire de paramétre. 2, 4, 6 min        ' Paire pas bonne
            }
            if (args.Length >= 2)
            {
                try
                {
                    for (var i = 0; i < args.Length; i++)
                    {
                        string param = args[i];
                        // The index moves onto the value, and the loop increment then lands on the
                        // next name. With ["-v","true"] the name is read at 0, the value at 1, and
                        // the loop ends at 2.
                        i = i + 1;
                        string value = args[i];
                        // Only -v and /v are acted on. Any other name, including the -s shown in
                        // the help, is read and ignored.
                        switch (param.ToLower())
                        {
                            case "-v":
                            case "/v":
                                {
                                    // The return value of TryParse is not checked. A value that is
                                    // not a boolean leaves verbose false, and that false is also
                                    // passed to LogHelper.
                                    bool.TryParse(value, out verbose);
                                    LogHelper.SetVerbose(verbose);
                                    break;
                                }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception in the loop prints the full exception and reports failure, as
                    // an odd count does.
                    Console.WriteLine(ex.ToString());
                    return false;
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Initialize the log system
        /// </summary>
        private static void InitializeTrace()
        {
            // The month is stored so that Log can compare it and reopen the file when the month
            // changes.
            currentMonth = DateTime.Now.Month;
            // There is one log file per year and month in the application base folder. Log reopens
            // the file when the month changes, after closing the previous one.
            Trace.Listeners[0].Dispose();
            // Listener 0 is disposed and then replaced. The month is not zero-padded, so the third
            // month gives a name ending in "-3.log".
            Trace.Listeners[0] = new TextWriterTraceListener(String.Format("{0}\\Trace_{1}-{2}.log", AppDomain.CurrentDomain.BaseDirectory, DateTime.Now.Year, currentMonth));
        }

        /// <summary>
        /// Make a log entry
        /// </summary>
        /// <param name="msg">The message to add to the log</param>
        private static void Log(string msg)
        {
            // Only the month number is compared, so the file is reopened the first time a message
            // is logged in a new month.
            if (currentMonth != DateTime.Now.Month)
            {
                InitializeTrace();
            }
            // Each entry is prefixed with the current local date and time in its default string
            // form.
            Trace.WriteLine(String.Format("{0}: {1}", DateTime.Now, msg));
        }

        private static InstanceConfigFile InstancesFile
        {
            get
            {
                // The loader is built on first use and reused afterwards. It gets
                // ValidateConfigJson to check each decrypted configuration and Log for its own
                // messages.
                if (_instancesFile == null)
                {
                    _instancesFile = new LegacyInstanceConfigFile(InstancesPath, ValidateConfigJson, System.Reflection.Assembly.GetExecutingAssembly(), Log);
                }
                return _instancesFile;
            }
        }

        /// <summary>
        /// The account running the service: the DPAPI (CurrentUser) protection of the configurations
        /// can only be opened by this account, that is the first thing to check when a configuration
        /// cannot be opened.
        /// </summary>
        private static string CurrentAccountName
        {
            get
            {
                try
                {
                    // The identity is disposed after its name is read. Any failure yields
                    // "unknown", so building an error message never throws from here.
                    using (System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                    {
                        return identity.Name;
                    }
                }
                catch (Exception)
                {
                    return "unknown";
                }
            }
        }

        /// <summary>
        /// Checks that a configuration content can be read as a SESAR configuration.
        /// </summary>
        /// <returns>The reason why the content cannot be used, null otherwise.</returns>
        private static Exception ValidateConfigJson(string configJson)
        {
            try
            {
                // Only checks that the text deserializes. Text such as "null" gives a null object
                // and is reported as empty.
                SESAR.Config.SESARConfig config = JsonConvert.DeserializeObject<SESAR.Config.SESARConfig>(configJson);
                if (config == null)
                {
                    return new InvalidDataException("The configuration is empty.");
                }

                return null;
            }
            catch (Exception ex)
            {
                // The exception is returned instead of thrown, so the loader can record the
                // failure on the entry and move on to the next one.
                return ex;
            }
        }

        /// <summary>
        /// Makes an exception worth a log message: its type, and where it occurred when it is a
        /// deserialization error.
        /// </summary>
        private static string DescribeConfigError(Exception ex)
        {
            if (ex == null)
            {
                // An empty string lets callers append the description without checking for null
                // first.
                return string.Empty;
            }

            if (ex is JsonReaderException readerEx)
            {
                return $"{ex.GetType().Name} at line {readerEx.LineNumber}, position {readerEx.LinePosition}, path '{readerEx.Path}'.";
            }

            if (ex is JsonSerializationException serializationEx)
            {
                return $"{ex.GetType().Name} at line {serializationEx.LineNumber}, position {serializationEx.LinePosition}, path '{serializationEx.Path}'.";
            }

            // For other JSON errors only the type name is written: the exception message is left
            // out of the log.
            if (ex is JsonException)
            {
                return $"{ex.GetType().Name}.";
            }

            // Exceptions that are not JSON errors carry their message.
            return $"{ex.GetType().Name}: {ex.Message}";
        }

        /// <summary>Log message plus a trace on the event viewer, so an administrator sees it.</summary>
        private static void LogConfigError(string msg)
        {
            // The file log is written first, so the message is kept even when the event viewer
            // call fails.
            Log(msg);
            try
            {
                ExceptionHelper.WriteToEventViewer("SESAR", msg, EventLogEntryType.Error, 0);
            }
            catch (Exception)
            {
                // The event viewer of the current account cannot accept this message: the file log above is enough.
            }
        }

        /// <summary>
        /// Actionable message (account and fix) for an instance whose configuration could not be
        /// opened: instances are independent, the other ones will be started without it.
        /// </summary>
        private static string GetOpenErrorMessage(InstanceConfigEntry entry)
        {
            // The type and location of the failure are appended at the end of each message below.
            string details = DescribeConfigError(entry.OpenError);
            // The text depends on how the entry was stored. Version3 is DPAPI-protected and tied
            // to an account, Version2 holds a CryptedConfig value that could not be opened,
            // Version1 holds a plain Config that does not validate, and anything else has no
            // configuration.
            switch (entry.SourceFormat)
            {
                case InstanceConfigFormat.Version3:
                    return $"Unable to open the configuration of the instance {entry.Name}. It is protected with Windows DPAPI (CurrentUser) for the account that was running SESAR when it was saved, on this server; the current account is {CurrentAccountName}. Run SESAR with the original account, or stop the service and set the Config property of this instance in {InstancesPath} again. The instance is not started and its entry was left untouched. {details}";
                case InstanceConfigFormat.Version2:
                    return $"Unable to open the configuration of the instance {entry.Name}: its CryptedConfig value is not in the protected format (Windows DPAPI (CurrentUser)) and could not be opened with the account {CurrentAccountName}. Stop the service and set the Config property of this instance in {InstancesPath} again. The instance is not started and its entry was left untouched. {details}";
                case InstanceConfigFormat.Version1:
                    return $"The Config property of the instance {entry.Name} in {InstancesPath} is not a valid SESAR configuration. The instance is not started and its entry was left untouched. {details}";
                default:
                    return $"The instance {entry.Name} has no usable configuration in {InstancesPath}. The instance is not started. {details}";
            }
        }

        /// <summary>
        /// Load the instances
        /// </summary>
        /// <returns></returns>
        private static bool LoadInstances(List<SESAR.Config.SESARConfig> instances)
        {
            try
            {
                // A single Load call reads the file, decrypts the entries, protects the plain ones
                // and may rewrite the file. It reports each stage in its own field, and those
                // fields are examined in order below.
                InstanceConfigLoadResult loadResult = InstancesFile.Load();

                // Leftover working files are only reported; loading continues.
                if (loadResult.RecoveryError != null)
                {
                    LogConfigError($"Unable to clean the working files of {InstancesPath} (.writing, .replaced): a copy of a previous content of the file may remain next to it until the next start. {DescribeConfigError(loadResult.RecoveryError)}");
                }

                // A missing file is not a failure: Main then runs with an empty list.
                if (!loadResult.FileExists)
                {
                    // No file, no instance.
                    return true;
                }

                // When the file itself cannot be read, no instance is started at all, unlike a
                // single bad entry.
                if (loadResult.FileError != null)
                {
                    LogConfigError($"Unable to read the instances file {InstancesPath}. The file was left untouched: fix it and start the service again. {DescribeConfigError(loadResult.FileError)}");
                    return false;
                }

                foreach (InstanceConfigEntry entry in loadResult.Entries)
                {
                    if (entry.ConfigJson == null)
                    {
                        // One unreadable entry is one instance less for now, not a reason to lock out the others.
                        LogConfigError(GetOpenErrorMessage(entry));
                        continue;
                    }

                    // The validator has already accepted this text during Load, so it deserializes
                    // here.
                    SESAR.Config.SESARConfig config = JsonConvert.DeserializeObject<SESAR.Config.SESARConfig>(entry.ConfigJson);
                    // The name always comes from the file entry, overriding any ConfigName stored
                    // inside the configuration JSON.
                    config.ConfigName = entry.Name;
                    instances.Add(config);

                    // The instance still runs with a configuration that could not be protected;
                    // only a log entry records it.
                    if (entry.ProtectError != null)
                    {
                        LogConfigError($"The configuration of the instance {entry.Name} is loaded but could not be protected with Windows DPAPI (CurrentUser): its entry stays as it was in {InstancesPath} and the protection will be tried again at the next start. {DescribeConfigError(entry.ProtectError)}");
                    }
                }

                // A failed rewrite does not stop the instances that were loaded.
                if (loadResult.RewriteError != null)
                {
                    LogConfigError($"Unable to save the instances file {InstancesPath}: it keeps its previous content and the protection will be tried again at the next start. {DescribeConfigError(loadResult.RewriteError)}");
                }
                else if (loadResult.FileRewritten)
                {
                    Log($"The instances file {InstancesPath} was saved: the configurations are protected with Windows DPAPI (CurrentUser).");
                }

                // Failure only when the file had entries and none could be used. With 3 entries
                // and 1 loaded the result is true. With 3 entries and 0 loaded it is false. A file
                // with no entries gives true.
                if (loadResult.Entries.Count > 0 && instances.Count == 0)
                {
                    LogConfigError($"None of the instances of {InstancesPath} can be started.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception, including one thrown while deserializing an entry,
                // makes the whole load fail.
                LogConfigError($"Unable to load the instances. {DescribeConfigError(ex)}");
                return false;
            }
        }

        /// <summary>
        /// Save the new instance, already completed by the server, to the instances file
        /// </summary>
        /// <param name="config">Instance to save</param>
        /// <returns>True if the instance was saved</returns>
        private static bool SaveNewInstanceToJsonFile(SESAR.Config.SESARConfig config)
        {
            try
            {
                // The entry is keyed by ConfigName, and the whole configuration is stored as its
                // JSON text. The call returns an Exception rather than throwing, and returns null
                // on success.
                Exception error = InstancesFile.AddOrUpdate(config.ConfigName, JsonConvert.SerializeObject(config));
                if (error == null)
                {
                    return true;
                }
                // A returned error and a thrown exception both end in a log entry and a false
                // result.
                Log($"Unable to save the instances files {DescribeConfigError(error)}");
            }
            catch (Exception ex)
            {
                Log($"Unable to save the instances files {DescribeConfigError(ex)}");
            }
            return false;
        }

        /// <summary>
        /// Save the WinSearch instances
        /// </summary>
        /// <param name="instance"></param>
        private static void SaveWinSearchInstances(SESAR.Config.SESARConfig instance)
        {
            // Create the ws_instances folder if not exist
            if (!Directory.Exists(WsInstancesDir))
            {
                // The folder is created outside the try block, so a failure here reaches the
                // caller instead of ManageDBException.
                Directory.CreateDirectory(WsInstancesDir);
            }

            try
            {
                // Only instances with a WinSearch key get a file. The others are logged as errors
                // through the verbose log.
                if (!string.IsNullOrEmpty(instance.WinSearchKeyBase64))
                {
                    string wsFilePath = Path.Combine(WsInstancesDir, $"ws_{instance.ConfigName}_instance.json");
                    // An existing file is never overwritten, so the first configuration written
                    // for a name stays until the file is removed.
                    if (!File.Exists(wsFilePath))
                    {
                        // The file holds the serialized instance, encrypted with the instance's
                        // own WinSearch key and IV and stored as Base64 text.
                        File.WriteAllText(wsFilePath, CryptoHelper.EncryptStringToB64(JsonConvert.SerializeObject(instance), instance.WinSearchKey, instance.WinSearchIV));
                    }
                }
                else
                {
                    LogHelper.WriteVerbose(instance, $"Unable to save the ws_instances for instance {instance.ConfigName}", false, false, MessengingLogRequestType.ERROR);
                }
            }
            catch (Exception ex)
            {
                // Failures are routed through ManageDBException, with the full exception text in
                // the message.
                ManageDBException(instance, ex, $"Unable to save the ws_instances for instance {instance.ConfigName} : {ex.ToString()}");
            }
        }

        /// <summary>
        /// Main entry point of the application
        /// </summary>
        /// <param name="args"></param>
        private static void Main(string[] args)
        {
            try
            {
                // The trace is set up first, so errors met while loading instances reach the log
                // file.
                InitializeTrace();
                List<SESAR.Config.SESARConfig> instances = new List<SESAR.Config.SESARConfig>();
                // A failed load has already been logged and written to the event viewer, so the
                // process just exits without starting the service.
                if (!LoadInstances(instances))
                {
                    // An instances file that could not be opened or un-protected: the problem was reported on the event viewer.
                    return;
                }

                // Convert.ToBoolean throws on text that is not a boolean. That throw lands in the
                // outer catch and ends Main before the service starts.
                if (ConfigurationManager.AppSettings["debug"] != null)
                {
                    SettingsHelper.IsLocalDebug = Convert.ToBoolean(ConfigurationManager.AppSettings["debug"].ToString());
                }

                // Nothing in this method changes the count, so the service host block below runs
                // every time.
                int newInstanceCount = 0;
                Task singleExecution = Task.CompletedTask;

                // Loop Instances
                IEnumerable<SESAR.Config.SESARConfig> singleExecutionInstances = instances.Where(i => i.RefreshInterval <= 0);
                if (singleExecutionInstances != null && singleExecutionInstances.Any())
                {
                    // Start receives the one-shot instances and the command line arguments, and
                    // the 15-minute delay begins only after it returns.
                    Start(singleExecutionInstances, args);
                    // Instances with RefreshInterval <= 0 run once. The process is kept 15 minutes
                    // (900000 ms) for them, waited after the service host returns, so that the
                    // scheduled instances go to the service host at once.
                    singleExecution = Task.Delay(900000);
                }

                // The scheduled instances go to the service even when there are none.
                IEnumerable<SESAR.Config.SESARConfig> serviceExecutionInstances = instances.Where(i => i.RefreshInterval > 0);
                // Initial number of instances
                if (newInstanceCount == 0)
                {
                    // There are no new instance
                    // Service initialization
                    using (Service service = new Service(serviceExecutionInstances))
                    {
                        // Start service using main method
                        ServiceBase.Run(service);
                    }
                }
                // ServiceBase.Run blocks until the service stops. When no one-shot instance
                // exists, the task is already complete and this returns at once.
                singleExecution.Wait();
            }
            catch (Exception ex)
            {
                // The message and the stack are logged separately; a failure here does not
                // rethrow, so the process simply ends.
                Log($"Main : {ex.ToString()}");
                Log($"Main stack : {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Validates the NewInstance folder for a new instance to be added.
        /// </summary>
        /// <returns></returns>
        private static SESAR.Config.SESARConfig ValidateNewInstanceAdd(IEnumerable<SESAR.Config.SESARConfig> instances)
        {
            try
            {
                if (!Directory.Exists(NewConfigPath))
                {
                    Directory.CreateDirectory(NewConfigPath);
                }

                if (Directory.Exists(NewConfigPath))
                {
                    // Only files directly in the folder are counted, not those in subfolders.
                    List<string> pathOfNewInstanceFiles = Directory.GetFiles(NewConfigPath).ToList();

                    // An empty folder is the normal no-new-instance case and is not logged.
                    if (pathOfNewInstanceFiles.Count == 0)
                    {
                        return null;
                    }
                    // Any count other than two, for example 1 or 3 files, is logged and the
                    // request is left for a later call.
                    if (pathOfNewInstanceFiles.Count != 2)
                    {
                        Log("Too many files in the installer folder. There must be only 2 files : a .key file and a .scfg file");
                        return null;
                    }

                    // Matching is by exact, case-sensitive extension. If one of the two files
                    // lacks the right extension, the missing-files branch is taken.
                    string cryptedInstancePath = pathOfNewInstanceFiles.Find(p => Path.GetExtension(p) == ".scfg");
                    string instanceKeyPath = pathOfNewInstanceFiles.Find(p => Path.GetExtension(p) == ".key");

                    if (!string.IsNullOrEmpty(cryptedInstancePath) && !string.IsNullOrEmpty(instanceKeyPath))
                    {
                        // The .key file is JSON holding the AES key and IV that decrypt the .scfg
                        // content.
                        Keys instanceKeys = JsonConvert.DeserializeObject<Keys>(File.ReadAllText(instanceKeyPath));
                        string instanceDecryptedContent = CryptoHelper.DecryptStringFromBase64(File.ReadAllText(cryptedInstancePath), instanceKeys.Key, instanceKeys.IV);
                        CompleteNewSESARConfigRequestConfirmedArgs args = new CompleteNewSESARConfigRequestConfirmedArgs();

                        // A SHA-512 hash of the decrypted configuration is sent to the server, not
                        // the content itself.
                        string instanceHash = CryptoHelper.GetSHA512HashOfString(instanceDecryptedContent);

                        // The .scfg file name, without extension, is the request id the server
                        // knows.
                        string requestId = Path.GetFileNameWithoutExtension(cryptedInstancePath);
                        // A fresh 4096-bit RSA key pair is made for this request. The public part
                        // goes to the server so it can encrypt the transmission keys it sends
                        // back.
                        string privateComKey = CryptoHelper.CreateNewPrivateKey(4096);
                        RSAKeys pubComKeys = CryptoHelper.GetPublicKeyFromPrivateXmlOrPEM(privateComKey);

                        args.InstanceHash = instanceHash;
                        args.RequestId = requestId;
                        args.EndPointUri = EndPointURI;
                        args.PubComKey = pubComKeys;

                        CompleteNewSESARConfigRequestConfirmedAnswer answer = MessengingHelper.CompleteNewSESARConfigRequestConfirmed(args);

                        // A 200 answer must also carry AES keys and data. Without them the method
                        // reaches the end and returns null without a log entry.
                        if (answer.Status == 200)
                        {
                            if (answer.aesKeys != null && answer.aesKeys.Any() && !string.IsNullOrEmpty(answer.SESARData))
                            {
                                Instance instanceConfigured = JsonConvert.DeserializeObject<SESAR.Config.Instance>(instanceDecryptedContent);

                                // When the server enables AES encryption, a new local key is
                                // generated and stored as its Base64 key and Base64 IV joined by
                                // an underscore.
                                if (answer.IsAESEncryptionEnable)
                                {
                                    Keys aesKeys = CryptoHelper.GenerateAESKeys();
                                    instanceConfigured.Config.SetAESPrivateKey($"{aesKeys.Base64Key}_{aesKeys.Base64IV}");
                                }

                                SESAR.Config.SESARConfig config = instanceConfigured.Config;

                                // The server's AES keys are decrypted with the private key made
                                // above, and they give the key and IV for SESARData.
                                Keys transmissionKeys = JsonConvert.DeserializeObject<Keys>(CryptoHelper.DecryptRSAContentToString(privateComKey, answer.aesKeys, true));

                                // The decrypted SESARData carries the serial, API credentials and
                                // email address that the installer files do not hold.
                                RestOfNewSESARConfig restOfConfig = JsonConvert.DeserializeObject<RestOfNewSESARConfig>(CryptoHelper.DecryptStringFromBase64(answer.SESARData, transmissionKeys.Key, transmissionKeys.IV));

                                if (restOfConfig != null)
                                {
                                    // The private communication key is kept in the configuration
                                    // as Base64.
                                    config.PrivateComKey = SerializationHelper.SerializeStringToBase64(privateComKey);
                                    config.Serial = restOfConfig.Serial;
                                    config.APIUser = restOfConfig.APIUser;
                                    config.APIKey = restOfConfig.APIPswd;
                                    config.ConfigName = instanceConfigured.Name; // Instance name in Json

                                    #region SEND INSTANCES JSON BACKUP TO SESAR EMAIL
                                    // The backup lists every instance loaded so far plus the new
                                    // one, each under its configuration name.
                                    List<Instance> instancesToSave = new List<SESAR.Config.Instance>();

                                    foreach (var instance in instances)
                                    {
                                        instancesToSave.Add(new SESAR.Config.Instance() { Config = instance, Name = instance.ConfigName });
                                    }

                                    instancesToSave.Add(new SESAR.Config.Instance() { Config = config, Name = config.ConfigName });

                                    // A random 10-character password protects the backup message.
                                    string password = RandomHelper.GenerateComplexPassword(10);

                                    RecipientInfo recipient = new RecipientInfo() { Email = restOfConfig.SESAREmail };

                                    // The backup is sent with the new instance's own serial and
                                    // API credentials, to the address returned by the server.
                                    MutliRecipientArgs sendMessageArgs = new MutliRecipientArgs(
                                    endPointUrl: EndPointURI,
                                    serial: config.Serial,
                                    apiUser: config.APIUser,
                                    apiKey: config.APIKey,
                                    recipientsInformations: new List<RecipientInfo>() { recipient },
                                    subject: "New SESAR Instance Backup",
                                    body: "Here is the completed version of the new SESAR instance.",
                                    password: password);

                                    sendMessageArgs.FilesList = new List<FileArgs>();
                                    // The list is attached as UTF-8 JSON named instance.json, in
                                    // the same shape that Instance entries are read from.
                                    sendMessageArgs.FilesList.Add(new FileArgs(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(instancesToSave)), "instance.json", FileHelper.GetMimeType(".json")));

                                    try
                                    {
                                        var sendMessageAnswer = MessageHelper.MultiRecipientMessage(sendMessageArgs);

                                        // The configuration is returned only when the backup is
                                        // sent, the installer files are deleted and the instance
                                        // is saved. Any other outcome returns null.
                                        if (sendMessageAnswer != null && sendMessageAnswer.Status == 200)
                                        {
                                            Log($"#### INSTANCES BACKUP FILES #### The instances backup was sent to the email related to SESAR. Password to unlock the message : {password}");

                                            if (CleanNewInstanceFiles(cryptedInstancePath, instanceKeyPath))
                                            {
                                                // Cleanup of files
                                                if (SaveNewInstanceToJsonFile(config))
                                                {
                                                    return config;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure to send leaves the installer files in place,
                                        // so the whole exchange runs again at a later call.
                                        Log($"Something went wrong while sending the backup instance : {ex.ToString()}");
                                    }
                                    #endregion
                                }
                                else
                                {
                                    Log($"Something went wrong while decrypting the rest of the new instance's configuration.");
                                }
                            }
                        }
                        else if (answer.Status == 404)
                        {
                            Log($"The status of the confirmation is {answer.Status} : {answer.Data}. If it's a new instance you must confirm the instance with the email send to SESAR email address.");
                            // A 404 means the request is not confirmed yet. The installer files are
                            // kept, so the request completes at a later check once it is confirmed.
                        }
                        else
                        {
                            // Other statuses end the call with null and keep the installer files.
                            Log($"Something went wrong while configuring new SESAR instance.");
                        }
                    }
                    else
                    {
                        Log($"One of many files are missing in the installer folder.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including unreadable or undecryptable installer files, is logged
                // and null is returned.
                Log($"Error while configuring new instance : {ex.ToString()}");
            }

            return null;
        }

        /// <summary>
        /// Deletes the new instance crypted config and key files.
        /// </summary>
        /// <param name="cryptedInstancePath"></param>
        /// <param name="instanceKeyPath"></param>
        /// <returns></returns>
        private static bool CleanNewInstanceFiles(string cryptedInstancePath, string instanceKeyPath)
        {
            try
            {
                // File.Delete does nothing for a missing file. If the first delete throws, the
                // second is not attempted and false is returned.
                File.Delete(cryptedInstancePath);
                File.Delete(instanceKeyPath);

                return true;
            }
            catch (Exception ex)
            {
                Log($"Unable to delete the instance files {ex.ToString()}");
            }

            return false;
        }

        /// <summary>
        /// Recursive method to handle the DB migration of every message folder of a directory.
        /// </summary>
        /// <param name="instance">The instance (for message decryption and logging)</param>
        /// <param name="dirPath">The directory to process</param>
        /// <returns>True if everything was migrated</returns>
        public static bool ExecuteMigrationOfDirectory(SESAR.Config.SESARConfig instance, string dirPath)
        {
            // Collects failures from subfolders and from individual files; the final result is its
            // negation.
            bool migrationFailed = false;

            // Once the database is switched off for the instance, every folder reports failure
            // without being read.
            if (instance.IgnoreDatabase)
            {
                return false;
            }

            // Only the files directly in this folder are checked to decide whether it is a message
            // folder.
            string[] files = Directory.GetFiles(dirPath);

            // Find the message.manifest.json file. A folder holding one is a message: the files of
            // its subfolders belong to it, and it is not searched for further message folders.
            string manifestPath = files.Where(f => string.Compare(Path.GetFileName(f), _manifestFileName, true) == 0).FirstOrDefault();

            // Process sub-directories (recursive)
            string[] directories = string.IsNullOrEmpty(manifestPath) ? Directory.GetDirectories(dirPath) : new string[0];
            if (directories.Any())
            {
                foreach (string dir in directories)
                {
                    // A failure in any subfolder keeps the flag set.
                    migrationFailed |= !ExecuteMigrationOfDirectory(instance, dir);
                }
            }

            // A folder without files skips straight to the final return.
            if (files.Any())
            {
                try
                {
                    // Find the message.sek
                    string sekfile = files.Where(f => string.Compare(Path.GetFileName(f), _keySekFileName, true) == 0).FirstOrDefault();

                    // Find the possible EmailSent.html / EmailSent.html.secf / EmailSent.html.see
                    IEnumerable<string> messageFiles = files.Where(f =>
                        string.Compare(Path.GetFileName(f), _emailSentFileName, true) == 0
                        || string.Compare(Path.GetFileName(f), _emailSentFileName + ".secf", true) == 0
                        || string.Compare(Path.GetFileName(f), _emailSentFileName + ".see", true) == 0);

                    // More than one variant, for example EmailSent.html together with
                    // EmailSent.html.see, is ambiguous, so the message is left for manual review.
                    if (messageFiles.Count() > 1)
                    {
                        LogHelper.WriteVerbose(instance, $"Multiple message files found, please take a look for message at {dirPath}", false, false, MessengingLogRequestType.ERROR);
                        return false;
                    }

                    // May be null when no message file exists; GetMessageFileForMigration receives
                    // it as is.
                    string messagePath = messageFiles.FirstOrDefault();

                    // A folder with files but no manifest fails here. Its subfolders have already
                    // been processed above.
                    if (string.IsNullOrEmpty(manifestPath))
                    {
                        LogHelper.WriteVerbose(instance, $"Manifest file could not be found at {dirPath}", false, false, MessengingLogRequestType.ERROR);
                        return false;
                    }

                    // Create store manifest from manifest file
                    StoreManifest storeManifest = null;
                    string manifestHash = string.Empty;

                    // The hash is taken from the raw manifest text, so the same file always gives
                    // the same key. A manifest that deserializes to null leaves the hash empty and
                    // is skipped below.
                    string manifestContent = File.ReadAllText(manifestPath);
                    storeManifest = JsonConvert.DeserializeObject<StoreManifest>(manifestContent);
                    if (storeManifest != null)
                    {
                        manifestHash = CryptoHelper.GetSHA512HashOfString(manifestContent);
                    }

                    if (string.IsNullOrEmpty(manifestHash))
                    {
                        LogHelper.WriteVerbose(instance, $"The manifest {manifestPath} was not hashed correctly and has been skipped.", false, false, MessengingLogRequestType.ERROR);
                        return false;
                    }

                    // A message whose manifest hash is already in the database is skipped,
                    // together with its files.
                    StoreManifestManager storeManifestManager = new StoreManifestManager(instance);
                    SESARFileManager fileManager = new SESARFileManager(instance);

                    // An already migrated message counts as success and its folder is not deleted.
                    // Because a manifest folder is not recursed into, no subfolder failure can be
                    // lost by this return.
                    if (storeManifestManager.GetStoreManifestByHash(manifestHash, out Exception getError) != null)
                    {
                        LogHelper.WriteVerbose(instance, $"Message at {dirPath} was already migrated and has been skipped.", false, false, MessengingLogRequestType.ERROR);
                        return true;
                    }
                    // A lookup error is rethrown to the outer catch, which passes it to
                    // ManageDBException and returns false.
                    if (getError != null)
                    {
                        throw getError;
                    }

                    // Gives the message content and, through the out parameter, the key SEK stored
                    // with the manifest later. A null result stops the message before any file is
                    // uploaded.
                    byte[] messageBytesSES = GetMessageFileForMigration(instance, messagePath, out byte[] filesKeySEK, sekfile);
                    if (messageBytesSES == null)
                    {
                        LogHelper.WriteVerbose(instance, $"The message was not able to be processed {messagePath}", false, false, MessengingLogRequestType.ERROR);
                        return false;
                    }

                    // For each file, save it if corresponding to its content
                    foreach (string filePathInDir in Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories))
                    {
                        string messageTmpFolder = string.Empty;

                        try
                        {
                            // Not manifest or sek file
                            if (string.Compare(Path.GetFileName(filePathInDir), _manifestFileName, true) == 0)
                            {
                                continue;
                            }
                            if (string.Compare(Path.GetFileName(filePathInDir), _keySekFileName, true) == 0)
                            {
                                continue;
                            }
                            // Any name containing EmailSent.html in any case is skipped, which
                            // covers the .secf and .see variants handled above.
                            if (Path.GetFileName(filePathInDir).ToLower().Contains(_emailSentFileName.ToLower()))
                            {
                                continue;
                            }

                            // Create a tmp folder used to decrypt
                            messageTmpFolder = Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString());

                            string fileHash = string.Empty;
                            string originalFilePath = string.Empty;

                            if (!Directory.Exists(messageTmpFolder))
                            {
                                Directory.CreateDirectory(messageTmpFolder);
                            }

                            // Returns the decrypted copy's path, its hash and its size. A reported
                            // error is rethrown into the catch below.
                            originalFilePath = DecryptFileForMigration(instance, filePathInDir, messageTmpFolder, out fileHash, out long fSize, out getError, sekfile);
                            if (getError != null)
                            {
                                throw getError;
                            }

                            // A file that cannot be decrypted fails the message, but the other
                            // files are still tried.
                            if (string.IsNullOrEmpty(originalFilePath) || string.IsNullOrEmpty(fileHash))
                            {
                                LogHelper.WriteVerbose(instance, $"Something went wrong while analyzing file for message at {dirPath}", false, false, MessengingLogRequestType.ERROR);
                                if (Directory.Exists(messageTmpFolder))
                                {
                                    Directory.Delete(messageTmpFolder, true);
                                }
                                migrationFailed = true;
                                continue;
                            }

                            // The decrypted copy is uploaded under its content hash.
                            getError = fileManager.UploadFileToDB(originalFilePath, fileHash);
                            if (getError != null)
                            {
                                throw getError;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A database communication error makes the whole migration hopeless : stop.
                            if (SESARCore.Helpers.ErrorHelper.IsDBCommunicationException(ex))
                            {
                                LogHelper.WriteVerbose(instance, $"Error with DB during migration. Error message: {ex.Message}", true, true, MessengingLogRequestType.CRITICAL, 14);
                                SESARCore.Helpers.ErrorHelper.SetIgnoreDatabase(instance, true, true);
                                // Once the database is switched off for this instance, the next
                                // call to this method returns false immediately at the
                                // IgnoreDatabase check. The message is not complete.
                                migrationFailed = true;
                                break;
                            }

                            //If we cant communicate to MongoDB in time, we stop.
                            if (ex is System.TimeoutException)
                            {
                                LogHelper.WriteVerbose(instance, $"***** FATAL ERROR ***** Error while migrating message to DB. (directory path: {dirPath}) Error message: {ex.Message}", false, false, MessengingLogRequestType.ERROR);
                                SESARCore.Helpers.ErrorHelper.SetIgnoreDatabase(instance, true, true);
                                migrationFailed = true;
                                break;
                            }

                            // Other database errors switch the database off but let the loop go on
                            // to the next file.
                            if (SESARCore.Helpers.ErrorHelper.IsMongoException(ex))
                            {
                                LogHelper.WriteVerbose(instance, $"Error with DB during migration. Error message: {ex.Message}", true, true, MessengingLogRequestType.CRITICAL, 14);
                                SESARCore.Helpers.ErrorHelper.SetIgnoreDatabase(instance, true, true);
                            }
                            else
                            {
                                LogHelper.WriteVerbose(instance, $"Error while migrating message to DB. (directory path: {dirPath}) Error message: {ex.Message}", false, false, MessengingLogRequestType.ERROR);
                            }

                            // Every caught error marks the message as failed, so the manifest
                            // below is not saved.
                            migrationFailed = true;
                        }
                        finally
                        {
                            // Runs after continue and break as well, so no temporary folder is
                            // left behind.
                            if (Directory.Exists(messageTmpFolder))
                            {
                                Directory.Delete(messageTmpFolder, true);
                            }
                        }
                    }

                    // IMPORTANT :
                    // All files must be sucessfully migrated
                    if (migrationFailed)
                    {
                        return false;
                    }

                    // The message folder path is split into segments to find its owner and whether
                    // it was received.
                    string[] dirParts = dirPath.Split(Path.DirectorySeparatorChar);
                    string emailOwnerOfMessage = string.Empty;

                    storeManifest.IsReply = false;
                    // Is a reply when the path goes through a received folder
                    foreach (string part in dirParts)
                    {
                        // The test is case-sensitive. Segments after the first one containing "@"
                        // are not examined, so a "received" segment below the owner does not mark
                        // a reply.
                        if (part.Contains("received"))
                        {
                            storeManifest.IsReply = true;
                        }

                        if (part.Contains("@"))
                        {
                            emailOwnerOfMessage = part;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(emailOwnerOfMessage))
                    {
                        // Without an "@" segment, the contact stored in the manifest is kept.
                        storeManifest.OriginalRecipientInfo.ContactInfo = emailOwnerOfMessage;
                    }

                    // The manifest is saved only after every file upload succeeded. Its hash is
                    // what the lookup above finds on later runs, so the message is not migrated
                    // twice.
                    Exception error = storeManifestManager.SaveStoreManifest(storeManifest, messageBytesSES.ToArray(), filesKeySEK, manifestHash);

                    if (error != null)
                    {
                        LogHelper.WriteVerbose(instance, $"Store manifest failed to migrate to DB. (directory path: {dirPath}).", false, false, MessengingLogRequestType.ERROR);
                        // Rethrown so that the outer catch reports it through ManageDBException
                        // and returns false.
                        throw error;
                    }

                    // DELETE THE MIGRATED FILES IF REQUESTED
                    if (instance.DeleteFilesAfterMigration)
                    {
                        // The whole message folder, subfolders included, is removed only after its
                        // manifest has been saved.
                        Directory.Delete(dirPath, true);
                        LogHelper.WriteVerbose(instance, $"Message folder was successfully deleted. Deleted path : {dirPath}", false, false, MessengingLogRequestType.ERROR);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure of this message, including a file-system error while deleting,
                    // returns false for this folder.
                    ManageDBException(instance, ex, $"Something went wrong while migrating a message. Message path : {dirPath} -- Error message : ");
                    return false;
                }
            }

            // A folder with no files returns true when every subfolder succeeded, or when it has no
            // subfolders at all.
            return !migrationFailed;
        }
    }
}
