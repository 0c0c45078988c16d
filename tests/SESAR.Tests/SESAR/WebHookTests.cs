/*
 * Checks that the webhook job posts a stored message to a local HTTP endpoint exactly once, first
 * with the store folder and then with a database. A loopback listener on a free port records every
 * request and body on a background task. The instance is pointed at that listener with a fresh
 * key, IV and an extra header, and then runs sync and webhook. The test then checks for one
 * request with the expected headers, and that its decrypted body is a manifest with two files and
 * one recipient.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Messenging;
using SESAR.Config;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace SESAR.Tests
{
    public class WebHookTests : SesarTest
    {
        // Webhook job: once a message is stored (store folder or database), its payload is POSTed to the
        // WebHook URL with the HashKey header and the WebHook_Headers; a payload sent is not sent again.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StoredMessageIsPostedOnceToTheWebHook(bool database)
        {
            // Port 0 makes the OS choose a free port; it is released at once so that HttpListener
            // can claim the same number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // With database false this is null, which a using statement accepts and skips on
            // dispose.
            using (MongoServer mongo = database ? new MongoServer() : null)
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/hook/");
                listener.Start();
                ConcurrentQueue<HttpListenerRequest> requests = new ConcurrentQueue<HttpListenerRequest>();
                ConcurrentQueue<string> bodies = new ConcurrentQueue<string>();
                // The loop records requests until disposal stops the listener; each body is read
                // before its response is closed.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context = listener.GetContext();
                        using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        {
                            bodies.Enqueue(reader.ReadToEnd());
                        }
                        requests.Enqueue(context.Request);
                        context.Response.Close();
                    }
                });

                SESARConfig instance = NewInstance("hook");
                UseDatabase(instance, mongo);
                instance.WebHook = "http://127.0.0.1:" + port + "/hook/";
                // A 32-byte key and a 16-byte IV; the same Base64 values decrypt the posted body
                // further down.
                instance.WebHookKey = Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(32));
                instance.WebHookIv = Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(16));
                instance.WebHook_Headers = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("X-Sesar-Test", "extra") };
                SendReceiveTests.WriteSendFiles(instance);

                RunOnce(instance, SESARProcessExecution.SYNC | SESARProcessExecution.WEBHOOK);
                // The webhook loop (RefreshInterval 0: one pass) may have run before the message was stored.
                for (int pass = 0; pass < 2; pass++)
                {
                    // Each pass waits up to 60 for the WEBHOOK flag to clear; the extra pass is
                    // what lets Assert.Single show that a payload already sent is not posted
                    // again.
                    Call("StartWebHookThread", instance);
                    WaitUntil(() => (instance.ThreadToProcess & SESARProcessExecution.WEBHOOK) == SESARProcessExecution.NONE, 60);
                }

                HttpListenerRequest request = Assert.Single(requests);
                // The header carries the SHA-512 hash of the Base64 key string, not the key
                // itself.
                Assert.Equal(CryptoHelper.GetSHA512HashOfString(instance.WebHookKey), request.Headers["HashKey"]);
                Assert.Equal("extra", request.Headers["X-Sesar-Test"]);
                // The encrypted manifest sits under args.CryptedObject in the posted JSON.
                string crypted = (string)JObject.Parse(Assert.Single(bodies))["args"]["CryptedObject"];
                StoreManifest manifest = JsonConvert.DeserializeObject<StoreManifest>(crypted.DecryptStringFromBase64(Convert.FromBase64String(instance.WebHookKey), Convert.FromBase64String(instance.WebHookIv)));
                Assert.Equal(2, manifest.FilesLocation.Count);
                Assert.Single(manifest.TrackingRecipientList);
            }
        }
    }
}
