using MongoDB.Driver;
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SESAR.Config;
using SESAR.Models;
using SESARCore.Models.Data;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SESAR.Tests
{
    /// <summary>
    /// Runs SESAR's own code in this process: its private members through reflection, its exchange
    /// server in the store folder of the test App.config, its instances in a folder of their own.
    /// </summary>
    public abstract class SesarTest : IDisposable
    {
        internal static readonly string StorePath = new Uri(ConfigurationManager.AppSettings["EndpointURI"]).LocalPath;
        internal static readonly string AppPath = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly Lazy<string> _comKey = new Lazy<string>(() => CryptoHelper.CreateNewPrivateKey(1024));

        internal readonly string WorkPath = Path.Combine(Path.GetTempPath(), "sesar-tests", Guid.NewGuid().ToString());
        private readonly List<SESARConfig> _instances = new List<SESARConfig>();

        static SesarTest()
        {
            // The loops that never end (database health checks) each keep a pool thread.
            ThreadPool.SetMinThreads(64, 64);
        }

        protected SesarTest()
        {
            if (Directory.Exists(StorePath))
            {
                Directory.Delete(StorePath, true);
            }
            Directory.CreateDirectory(StorePath);
        }

        public virtual void Dispose()
        {
            // Ends the loops of the test's instances.
            _instances.ForEach(i => i.ForceStop = true);
            if (Directory.Exists(WorkPath))
            {
                Directory.Delete(WorkPath, true);
            }
        }

        /// <summary>Calls a static member of SESAR.Program, private ones included.</summary>
        internal static object Call(string name, params object[] args)
        {
            MethodInfo method = typeof(Program).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                return method.Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>An instance in files mode whose folders are under WorkPath; RefreshInterval 0 runs each loop once.</summary>
        internal SESARConfig NewInstance(string name, SEMessengingMode mode = SEMessengingMode.SendAndReceived)
        {
            var config = new
            {
                Serial = Guid.NewGuid(),
                APIUser = Guid.NewGuid(),
                APIKey = Guid.NewGuid(),
                Mode = mode,
                Base64Key = Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(32)),
                Base64IV = Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(16)),
                PrivateComKey = SerializationHelper.SerializeStringToBase64(_comKey.Value),
                PathSendFolder = Path.Combine(WorkPath, name, "send"),
                PathReceivedFolder = Path.Combine(WorkPath, name, "received"),
                PathStoreFolder = Path.Combine(WorkPath, name, "store"),
                MessagePassword = "password of " + name,
                Subject = "Subject of " + name,
                RefreshInterval = 0,
                MaximumConcurentMessageDownload = 4
            };
            SESARConfig instance = JsonConvert.DeserializeObject<SESARConfig>(JsonConvert.SerializeObject(config));
            instance.ConfigName = name + "_" + Guid.NewGuid().ToString("N");
            _instances.Add(instance);
            Directory.CreateDirectory(instance.PathSendFolder);
            Directory.CreateDirectory(instance.PathReceivedFolder);
            Directory.CreateDirectory(instance.PathStoreFolder);
            return instance;
        }

        /// <summary>Gives the instance the database of the server (DB mode), or none (files mode).</summary>
        internal static void UseDatabase(SESARConfig instance, MongoServer mongo)
        {
            instance.MongoDBConnectionString = mongo?.ConnectionString;
            instance.DBKeyBase64 = Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(32));
        }

        /// <summary>Starts the instance as the service does and waits until the given loops have run once.</summary>
        internal static void RunOnce(SESARConfig instance, SESARProcessExecution loops)
        {
            Program.Start(new[] { instance }, new string[0]);
            WaitUntil(() => (instance.ThreadToProcess & loops) == SESARProcessExecution.NONE, 120);
        }

        /// <summary>Sends one file through the instance in DB mode and returns the manifest that its receive stored in the database.</summary>
        internal static StoreManifestDBObj SendToDatabase(SESARConfig instance, MongoServer mongo, string fileName, string content)
        {
            UseDatabase(instance, mongo);
            File.WriteAllText(Path.Combine(instance.PathSendFolder, fileName), content);
            RunOnce(instance, SESARProcessExecution.SYNC);
            return mongo.Collection<StoreManifestDBObj>("StoreManifests").Find(FilterDefinition<StoreManifestDBObj>.Empty).Single();
        }

        internal static void WaitUntil(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("Condition not met in " + seconds + " s");
                }
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>The MongoDB stand-in, started on a free port for one test.</summary>
    internal sealed class MongoServer : IDisposable
    {
        private readonly Process _process;
        internal readonly int Port;

        internal MongoServer(int port = 0)
        {
            _process = Process.Start(new ProcessStartInfo("mono", Path.Combine(SesarTest.AppPath, "MongoStandIn.exe") + " " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Port = int.Parse(_process.StandardOutput.ReadLine().Split(':').Last());
        }

        internal string ConnectionString => "mongodb://127.0.0.1:" + Port + "/sesar";

        internal IMongoCollection<T> Collection<T>(string name)
        {
            return new MongoClient(ConnectionString).GetDatabase("sesar").GetCollection<T>(name);
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
