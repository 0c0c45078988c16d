/*
 * Tests the signature-resend job against the file-backed exchange server: each test places resend
 * requests under resend-requests for the instance's serial, runs the job, then reads the reports
 * it wrote under resend-reports and the messages it sent under messages. Requests are built by
 * Request, and the stored message they point to comes from a send-and-receive in files mode or a
 * receive into a test MongoDB database.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Messenging;
using SESAR.Config;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SESAR.Tests
{
    public class ResendTests : SesarTest
    {
        private static object Request(SESARConfig instance, Guid id, Guid trackingID, string password)
        {
            // The server expects CryptedPassword as Base64 of the password RSA-encrypted with the
            // instance's public com key, here derived from its private PKCSComKey; a null password
            // leaves the field null.
            string crypted = password == null ? null : Convert.ToBase64String(CryptoHelper.EncryptRSAContent(CryptoHelper.GetPublicKeyFromPrivateKey(instance.PKCSComKey), Encoding.UTF8.GetBytes(password), true));
            return new { MessengingSignResendID = id, TrackingID = trackingID, ManifestID = Guid.NewGuid(), Status = "Pending", CryptedPassword = crypted };
        }

        // Job 5: a pending request for a stored message re-sends it, with its files, its password,
        // the text it was sent with, and the PDF whose metadata needs a signature as a file to sign.
        [Fact]
        public void StoredMessageIsResentWithThePdfToSign()
        {
            SESARConfig instance = NewInstance("resend");
            StoreManifest manifest = Stored.SendAndReceive(instance, "a.txt", "b.pdf");
            // The message as received with a PDF to sign.
            manifest.FilesMetaData.ForEach(f => f.NeedSignature = true);
            // Rewrites the stored manifest so the received message now carries the NeedSignature
            // flags; although both files are flagged, only b.pdf is expected later in FileToSign.
            File.WriteAllText(Stored.ManifestPath(instance), JsonConvert.SerializeObject(manifest));
            // Waits for the background index, so the request's tracking ID can be looked up in a
            // complete index.
            WaitUntil(() => !(bool)Call("IsIndexIncomplete", instance), 30);
            Guid id = Guid.NewGuid();
            Stored.Place("resend-requests", instance.Serial, id, Request(instance, id, manifest.TrackingRecipientList.Single().TrackingID, "secret"));

            RunOnce(instance, SESARProcessExecution.RESENDSIGNATURE);

            Assert.Equal("Executed", (string)Stored.Report("resend-reports", instance.Serial, id)["Status"]);
            // Several messages may share the subject, since the first send already produced one;
            // the resent message is the one carrying this request's MessengingSignResendID.
            JObject message = Stored.Sent("Subject of resend").Single(m => (Guid)m["MessengingSignResendID"] == id);
            Assert.Equal("secret", (string)message["Password"]);
            Assert.EndsWith("Automated system", (string)message["Body"]);
            Assert.Equal("content of b.pdf", File.ReadAllText(Stored.FilePath(message, "b.pdf")));
            Assert.Equal("content of a.txt", File.ReadAllText(Stored.FilePath(message, "a.txt")));
            // The file to sign is identified by the SHA512 hash recorded in the received manifest,
            // not by its name.
            Assert.Equal(Stored.Hash(manifest, "b.pdf"), (string)message["FileToSign"].Single()["SHA512"]);
        }

        // Job 5, DB mode: the message stored in the database by a receive is resent from it.
        [Fact]
        public void MessageStoredInTheDatabaseIsResent()
        {
            using (MongoServer mongo = new MongoServer())
            {
                SESARConfig instance = NewInstance("resenddb");
                // The receive into the database yields one tracking ID, which the request points
                // to.
                Guid trackingID = SendToDatabase(instance, mongo, "b.pdf", "content of b.pdf").TrackingIDs.Single();
                Guid id = Guid.NewGuid();
                Stored.Place("resend-requests", instance.Serial, id, Request(instance, id, trackingID, "secret"));

                // Runs the job's method directly on the instance instead of going through RunOnce.
                Call("ManageSignatureResend", instance);

                Assert.Equal("Executed", (string)Stored.Report("resend-reports", instance.Serial, id)["Status"]);
                JObject message = Stored.Sent("Subject of resenddb").Single(m => (Guid)m["MessengingSignResendID"] == id);
                Assert.EndsWith("Automated system", (string)message["Body"]);
                Assert.Equal("content of b.pdf", File.ReadAllText(Stored.FilePath(message, "b.pdf")));
            }
        }

        // A request that cannot be served is reported back with its reason: a tracking ID that the
        // complete index does not hold (retry later), a message whose file is gone from its folder
        // (retry later), a request without tracking ID (error).
        [Fact]
        public void RequestsThatCannotBeServedAreReportedWithTheirReason()
        {
            SESARConfig instance = NewInstance("reject");
            StoreManifest manifest = Stored.SendAndReceive(instance, "a.txt");
            // Removing a.txt from the message folder leaves the manifest in place, so the lookup
            // succeeds but reading the files fails.
            File.Delete(Path.Combine(Path.GetDirectoryName(Stored.ManifestPath(instance)), "a.txt"));
            WaitUntil(() => !(bool)Call("IsIndexIncomplete", instance), 30);
            Guid unknown = Guid.NewGuid(), missingFile = Guid.NewGuid(), noTracking = Guid.NewGuid();
            Stored.Place("resend-requests", instance.Serial, unknown, Request(instance, unknown, Guid.NewGuid(), null));
            Stored.Place("resend-requests", instance.Serial, missingFile, Request(instance, missingFile, manifest.TrackingRecipientList.Single().TrackingID, null));
            // Guid.Empty as tracking ID is reported as an Error rather than RetryLater.
            Stored.Place("resend-requests", instance.Serial, noTracking, Request(instance, noTracking, Guid.Empty, null));

            Call("ManageSignatureResend", instance);

            JObject report = Stored.Report("resend-reports", instance.Serial, unknown);
            Assert.Equal("RetryLater", (string)report["Status"]);
            Assert.StartsWith("Unable to find the path for the tracking request", (string)report["Reason"]);
            report = Stored.Report("resend-reports", instance.Serial, missingFile);
            Assert.Equal("RetryLater", (string)report["Status"]);
            Assert.Equal("Unable to unencrypt files", (string)report["Reason"]);
            report = Stored.Report("resend-reports", instance.Serial, noTracking);
            Assert.Equal("Error", (string)report["Status"]);
            Assert.Equal("MessengingSignResendID or TrackingID empty", (string)report["Reason"]);
            // Only the original send has this subject, so none of the three rejected requests sent
            // a message.
            Assert.Single(Stored.Sent("Subject of reject"));
        }
    }
}
