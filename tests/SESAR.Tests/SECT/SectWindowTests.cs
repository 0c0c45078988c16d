using SECT;
using SecureExchangesSDK.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static SESAR.Tests.SectTests;

namespace SESAR.Tests
{
    // SECT's window (SECTUI) driven through its controls; run under Xvfb.
    [Collection("SECT")]
    public class SectWindowTests : IDisposable
    {
        private SECTUI form;

        public void Dispose()
        {
            Cleanup();
        }

        private T C<T>(string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        // Sets text boxes from name/value pairs.
        private void Set(params string[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
            {
                C<TextBox>(pairs[i]).Text = pairs[i + 1];
            }
        }

        private string Get(string name)
        {
            return C<TextBox>(name).Text;
        }
        private void Click(string tab, string button, string radio = null)
        {
            if (radio != null)
            {
                C<RadioButton>(radio).Checked = true;
            }
            C<TabControl>("tabControl1").SelectedTab = C<TabPage>(tab);
            C<Button>(button).PerformClick();
        }

        // Shows a new window on an STA thread, as SECT does, and runs the steps on it.
        private void WithWindow(Action steps)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    using (form = new SECTUI())
                    {
                        form.Show();
                        steps();
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        [Fact]
        public void EncryptionTab()
        {
            WithWindow(() =>
            {
                // Direct: a text and a folder with an AES key and IV
                string dir = NewFolder();
                string[] before = Snapshot(dir);
                var keys = CryptoHelper.GenerateAESKeys();
                Set("txtKey", keys.Base64Key, "txtIV", keys.Base64IV, "txtPath", dir, "txtToProcess", "hello window");
                Click("tabPage1", "btnProcess", "rdioEncrypt");
                Assert.Equal("hello window", CryptoHelper.DecryptStringFromBase64(Get("txtResult"), keys.Key, keys.IV));
                Assert.Equal(3, Count(dir, "*.secf"));
                Set("txtToProcess", Get("txtResult"));
                Click("tabPage1", "btnProcess", "rdioDecrypt");
                Assert.Equal("hello window", Get("txtResult"));
                Assert.Equal(before, Snapshot(dir));

                // PKCS: a text and a folder with an RSA key
                C<TabControl>("tabMode").SelectedTab = C<TabPage>("tabPKCS");
                Set("txtPKCS", B64(PublicKey), "txtToProcess", "hello rsa");
                Click("tabPage1", "btnProcess", "rdioEncrypt");
                Assert.Equal(3, Count(dir, "*.see"));
                Set("txtPKCS", B64(PrivateKey.Value), "txtToProcess", Get("txtResult"));
                Click("tabPage1", "btnProcess", "rdioDecrypt");
                Assert.Equal("hello rsa", Get("txtResult"));
                Assert.Equal(before, Snapshot(dir));

                // PKCS with key.sek: the folder's .secf files are decrypted with the key it wraps,
                // the private key given in Base64 or as XML
                foreach (string privateKey in new[] { B64(PrivateKey.Value), PrivateKey.Value })
                {
                    RunSect("-p", dir, "-k", keys.Base64Key, "-i", keys.Base64IV, "-m", "encrypt");
                    WriteKeySek(dir, keys);
                    Set("txtPKCS", privateKey, "txtToProcess", "");
                    Click("tabPage1", "btnProcess");
                    File.Delete(Path.Combine(dir, "key.sek"));
                    Assert.Equal(before, Snapshot(dir));
                }
            });
        }

        [Fact]
        public void GenerateKeysTab()
        {
            WithWindow(() =>
            {
                ComboBox mode = C<ComboBox>("cmbMode"), keys = C<ComboBox>("cmbKeys");
                mode.SelectedIndex = 0;
                Click("tabPage2", "btnGenerate");
                Assert.Contains("Key: ", Get("txtGenerate"));
                Assert.Equal(2, keys.Items.Count);

                // Copy ends with a message box, which a timer closes
                keys.SelectedIndex = 0;
                var closer = new System.Windows.Forms.Timer { Interval = 200 };
                closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form)?.Close();
                closer.Start();
                Click("tabPage2", "btnCopy");
                closer.Stop();
                Assert.Equal(((KeyModel)keys.SelectedItem).Value, Clipboard.GetText());
                Assert.Equal(32, Convert.FromBase64String(Clipboard.GetText()).Length);

                mode.SelectedIndex = 1;
                Click("tabPage2", "btnGenerate");
                Assert.Equal(4, keys.Items.Count);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(SerializationHelper.DeserializeStringFromBase64(((KeyModel)keys.Items[0]).Value));
                    Assert.Equal(4096, rsa.KeySize);
                }
            });
        }

        [Fact]
        public void ManagePkcsTab()
        {
            WithWindow(() =>
            {
                Set("txtPrivate", B64(PrivateKey.Value));
                Click("tabPage3", "btnExtractKeys", "rdoXml");
                Assert.Equal(PublicKey, Get("txtPublic"));
                Click("tabPage3", "btnExtractKeys", "rdoBase64");
                Assert.Equal(B64(PublicKey), Get("txtPublic"));
            });
        }
    }
}
