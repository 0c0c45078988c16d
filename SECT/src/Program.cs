/*
 * Encrypts or decrypts every file under a directory tree, either with a symmetric key and IV given
 * on the command line or with an RSA key, and can also print newly generated keys. ParseArguments
 * reads the arguments in pairs into static fields. It handles the help, generation and no-argument
 * dialog cases itself, and returns true only when a path and key material are present. Main then
 * dispatches on Mode: encrypt writes .secf files (key and IV) or .see files (RSA key), and decrypt
 * reverses either kind, also loading a key and IV from an RSA-encrypted key.sek in the directory.
 * Each source file is deleted after success, and failures for one file are printed and skipped.
 */
using SecureExchangesSDK.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SECT
{
    /// <summary>
    /// Parsed options live in static state shared by ParseArguments and Main, so one run performs
    /// one operation.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Each of these stays null when its switch is absent; the check at the end of
        /// ParseArguments relies on that.
        /// </summary>
        private static string DirPath { get; set; }
        private static byte[] Key { get; set; }
        private static byte[] Iv { get; set; }
        private static string Mode { get; set; }
        /// <summary>
        /// Holds the key text after one base64 decode; EncryptSeeFile and UnEncryptSee decode it
        /// again only if it does not start with "&lt;".
        /// </summary>
        private static string PKCS { get; set; }

        /// <summary>
        /// Write help indications about the exe parameters
        /// </summary>
        private static void WriteHelp()
        {
            Console.WriteLine("Parameter must be prefix with a - or /. Parameters are. ie: SECT.exe -p dir -k base64key -i base64iv");
            Console.WriteLine("-p : Directory of secf files (Secure Exchanges Crypted File)");
            Console.WriteLine("-pkcs : base64xmlprivate key. each file will be decrypted with the key.sek in the folder");
            Console.WriteLine("-k : Base64 key use to encrypt the secf files (Secure Exchanges Crypted File)");
            Console.WriteLine("-i : Base64 iv use to encrypt the secf files (Secure Exchanges Crypted File)");
            Console.WriteLine("-m : encrypt or decrypt");
            Console.WriteLine("-g : 16,32 (Generate a base64 HIGH secureKey.) need to specifies the bit lenght of the key ");
            Console.WriteLine("-gpkcs : set the size of the private key genereated (1024,2048,3072, 4096 ,7680, 8192, 15360)");
        }

        /// <summary>
        /// Parse arguments from the command line
        /// </summary>
        private static bool ParseArguments(string[] args)
        {
            // With no arguments the tool shows a dialog instead, and returning false keeps Main
            // from running any file operation after the dialog closes.
            if (args.Length == 0)
            {
                SECTUI s = new SECTUI();
                s.ShowDialog();
                return false;
            }

            if (args.Length == 1)
            {
                string arg = args[0];
                // Help is recognised only as the sole argument; in a longer list "-h" falls to the
                // default case and is ignored together with its value.
                if (arg == "-h" || arg == "/h")
                {
                    WriteHelp();
                    return false;
                }
            }

            // Every switch takes exactly one value, so an odd count cannot form pairs; for example
            // "-p dir -k" has three items and is rejected.
            if (args.Length % 2 != 0)
            {
                Console.WriteLine("Missing parameters");
                WriteHelp();
                return false;
            }

            try
            {
                // The loop advances i twice per pass, reading a switch and then its value; the
                // even-count check above keeps args[i] in range.
                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];
                    i++;
                    string value = args[i];

                    // Only the switch is lowercased, so "-P" matches; values keep their case
                    // except for Mode.
                    switch (arg.ToLower())
                    {
                        case "-p":
                        case "/p":
                            DirPath = value;
                            break;
                        case "-k":
                        case "/k":
                            // Invalid base64 here throws and is caught by the outer handler, which
                            // prints the message and stops parsing.
                            Key = Convert.FromBase64String(value);
                            break;
                        case "-i":
                        case "/i":
                            Iv = Convert.FromBase64String(value);
                            break;
                        case "-m":
                        case "/m":
                            Mode = value.ToLower();
                            break;
                        case "-g":
                        case "/g":
                            // Generation must be the only switch: when other arguments are present
                            // help is printed instead, and either way false is returned so no file
                            // work runs.
                            if(args.Length > 2)
                            {
                                WriteHelp();
                            }
                            else if (args.Length == 2)
                            {
                                // A non-numeric size makes int.Parse throw, which the outer
                                // handler reports.
                                Console.WriteLine(GenerateAES(int.Parse(value)));
                            }
                            return false;
                        case "-pkcs":
                        case "/pkcs":
                            try
                            {
                                // The stored text is the decoded key, not the base64 form; a
                                // decoding error gets its own message plus help.
                                PKCS = SerializationHelper.DeserializeStringFromBase64(value);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Invalid base64 private key");
                                Console.WriteLine(ex.Message);
                                WriteHelp();
                                return false;
                            }
                            break;
                        case "-gpkcs":
                        case "/gpkcs":
                            // Same rule as -g, but errors here, including a non-numeric size, are
                            // printed by the inner handler instead of reaching the outer one.
                            if (args.Length > 2)
                            {
                                WriteHelp();
                     
                            }
                            else
                            {
                                try
                                {
                                    Console.WriteLine(GeneratePKCSKeys(int.Parse(value)));
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message);
                                }
                             
                            }
                            return false;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }

            // A directory is always required, plus either both key and IV or a PKCS key; a key
            // given without its IV fails unless PKCS is also set.
            if (string.IsNullOrEmpty(DirPath) || ((Key == null || Iv == null) && string.IsNullOrEmpty(PKCS)))
            {
                Console.WriteLine("Missing parameters");
                WriteHelp();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Generate a base64 aes key with the secure random generator
        /// </summary>
        public static string GenerateAES(int size)
        {
            // The size goes straight to the random generator and the bytes come back as base64
            // text.
            return Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(size));
        }

        /// <summary>
        /// Generate a new RSA key pair with input size
        /// </summary>
        public static string GeneratePKCSKeys(int size, ComboBox cmbKeys = null)
        {
            // The opening notice is part of the returned text, so a caller sees it only together
            // with the finished keys.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Generation in progres. Please be patient, it may take a long time depending on the size of the requested key.");
            string privateKey = CryptoHelper.CreateNewPrivateKey(size);
            // The public key is derived from the XML private key, and each XML key is also
            // converted to PEM, giving four forms in all.
            var privatePemKey = CryptoHelper.TransformXmlKeyToPEM(privateKey);
            string publicKey = CryptoHelper.GetPublicKeyFromPrivateKey(privateKey);
            var publicPemKey = CryptoHelper.TransformXmlKeyToPEM(publicKey);

            // When a combo box is supplied its items are replaced by the four forms, the XML ones
            // base64-encoded, each listed by name through KeyModel.ToString.
            if (cmbKeys != null)
            {
                cmbKeys.Items.Clear();
                cmbKeys.Items.Add(new KeyModel("Private key", SerializationHelper.SerializeStringToBase64(privateKey)));
                cmbKeys.Items.Add(new KeyModel("Public Key", SerializationHelper.SerializeStringToBase64(publicKey)));
                cmbKeys.Items.Add(new KeyModel("PEM private key", privatePemKey));
                cmbKeys.Items.Add(new KeyModel("PEM public key", publicPemKey));
            }

            sb.AppendLine("Your xml base 64 private key is. Keep it in safe place :");
            sb.AppendLine("" );
            // Only the XML forms are base64-encoded in the text; the PEM forms are appended as
            // returned.
            sb.AppendLine(SerializationHelper.SerializeStringToBase64(privateKey));
            sb.AppendLine("");
            sb.AppendLine("");
            sb.AppendLine("Your xml base 64 public key. You can share this key ");
            sb.AppendLine(SerializationHelper.SerializeStringToBase64(publicKey));
            sb.AppendLine("");
            sb.AppendLine("");
            sb.AppendLine("");
            sb.AppendLine("Your PEM private key. Keep it in safe place ");
            sb.AppendLine(privatePemKey);
            sb.AppendLine("");
            sb.AppendLine("");
            sb.AppendLine("Your PEM  public key. You can share this key ");
            sb.AppendLine(publicPemKey);

            return sb.ToString();
        }

        /// <summary>
        /// Main
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // A false result covers help, key generation, the dialog and invalid input, so Main
            // returns at once without printing the final line.
            if (!ParseArguments(args))
            {
                return;
            }

            try
            {
                // Local copies let the decrypt branch replace the key and IV with ones read from
                // key.sek without touching the parsed values.
                byte[] key = Key;
                byte[] iv = Iv;

                // Mode was lowercased during parsing; a missing or other value matches no case,
                // and no file is touched.
                switch (Mode)
                {
                    case "encrypt":
                        // A PKCS key takes precedence over a key and IV when both are given.
                        if (!string.IsNullOrEmpty(PKCS))
                        {
                            EncryptSeeFile(DirPath, PKCS);
                        }
                        else
                        {
                            Encrypt(DirPath, Key, Iv);
                        }
                        break;
                    case "decrypt":
                        if (string.IsNullOrEmpty(PKCS))
                        {
                            UnEncrypt(DirPath, key, iv);
                        }
                        else
                        {
                            // The .see files are decrypted first, before key.sek is looked for, so
                            // they are processed even when the key file check below aborts.
                            UnEncryptSee(DirPath, PKCS);
                            // This search covers only the top directory, while the file loops
                            // search subdirectories too.
                            string[] files = Directory.GetFiles(DirPath, "key.sek");

                            if (files.Length > 1)
                            {
                                Console.WriteLine("To much key file in the path " + DirPath);
                                Console.WriteLine("Operation abord");
                                return;
                            }
                            else if (files.Length == 0)
                            {
                                Console.WriteLine("Only see file will be unencrypt");
                            }
                            else
                            {
                                // key.sek holds base64 text; its bytes are RSA-decrypted with the
                                // PKCS key into JSON carrying a base64 key and IV, which then
                                // decrypt the .secf files.
                                SecureExchangesSDK.Models.Transport.Keys transportObject = SerializationHelper.DeserializeFromJson<SecureExchangesSDK.Models.Transport.Keys>(CryptoHelper.DecryptRSAContentToString(PKCS, Convert.FromBase64String(File.ReadAllText(Path.Combine(DirPath, "key.sek"))), true));
                                iv = Convert.FromBase64String(transportObject.Base64IV);
                                key = Convert.FromBase64String(transportObject.Base64Key);
                                UnEncrypt(DirPath, key, iv);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception here ends the remaining work, but the final line still prints.
                Console.Write(ex.Message);
            }

            Console.WriteLine("SECT execution terminated.");
        }

        /// <summary>
        /// Unencrypt all file with see extension
        /// </summary>
        public static void UnEncryptSee(string root, string privateKey)
        {
            // XML key text begins with "<"; anything else is treated as base64 and decoded first.
            if (!privateKey.StartsWith("<"))
            {
                privateKey = SerializationHelper.DeserializeStringFromBase64(privateKey);
            }

            SEEHelper s = new SEEHelper();
            // Searches all subdirectories, and each output is written into its source file's
            // folder.
            foreach (string file in Directory.GetFiles(root, "*.see", SearchOption.AllDirectories))
            {
                try
                {
                    Console.Write("Process : " + file + ", Unencrypt : ");
                    var t = s.UnEncryptSeeFile(file, Path.GetDirectoryName(file), privateKey, true, 2097152L);
                    Console.Write(t.Result == true ? "true" : "false");

                    // The encrypted file is removed only after a true result; a failed delete is
                    // reported without stopping the loop.
                    if (t.Result == true)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Unable to delete crypted file : " + file);
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    // Any error for one file prints false and the loop moves on to the next.
                    Console.Write("false");
                }

                Console.WriteLine("");
            }
        }

        /// <summary>
        /// Unencryp all secf file in a folder
        /// </summary>
        public static void UnEncrypt(string root, byte[] key, byte[] iv)
        {
            // Recursive search; each output goes beside its source, named without the .secf
            // ending.
            foreach (string file in Directory.GetFiles(root, "*.secf", SearchOption.AllDirectories))
            {
                string output = file;

                // With no key or IV every file is skipped without any output.
                if (key != null && iv != null)
                {
                    try
                    {
                        Console.Write("Process : " + file + ", Unencrypt : ");
                        // Only the trailing ".secf" is removed, so "a.txt.secf" becomes "a.txt".
                        output = Path.ChangeExtension(file, null);
                        CryptoHelper.DecryptFile(file, output, key, iv);
                        Console.Write("true");

                        try
                        {
                            // The encrypted file is deleted only after DecryptFile returns without
                            // throwing.
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Unable to delete crypted file : " + file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Write("false");
                    }

                    Console.WriteLine("");
                }
            }
        }

        /// <summary>
        /// Encrypt all file in folder into see files
        /// </summary>
        public static void EncryptSeeFile(string root, string publicKey)
        {
            if (!publicKey.StartsWith("<"))
            {
                publicKey = SerializationHelper.DeserializeStringFromBase64(publicKey);
            }

            SEEHelper s = new SEEHelper();
            // Files ending in .secf, .sek or .see, in any case, are excluded, so outputs and the
            // key file are not encrypted again on a later run.
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where((string fn) => { return !Path.GetExtension(fn).Equals(".secf", StringComparison.InvariantCultureIgnoreCase) && !Path.GetExtension(fn).Equals(".sek", StringComparison.InvariantCultureIgnoreCase) && !Path.GetExtension(fn).Equals(".see", StringComparison.InvariantCultureIgnoreCase); }).ToArray())
            {
                try
                {
                    // Unlike the other loops, nothing is printed for a true or false result; only
                    // exceptions are written.
                    var t = s.CreateSeeFile(file, publicKey, true, 2097152L);
                    if (t.Result == true)
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception ex)
                {
                    Console.Write("false " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Encrypt all file in folder
        /// </summary>
        public static void Encrypt(string root, byte[] key, byte[] iv)
        {
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where((string fn) => { return !Path.GetExtension(fn).Equals(".secf", StringComparison.InvariantCultureIgnoreCase) && !Path.GetExtension(fn).Equals(".sek", StringComparison.InvariantCultureIgnoreCase) && !Path.GetExtension(fn).Equals(".see", StringComparison.InvariantCultureIgnoreCase); }).ToArray())
            {
                string output = file;

                if (key != null && iv != null)
                {
                    try
                    {
                        Console.Write("Process : " + file + ", Encrypt : ");
                        // The new name keeps the full original name, so report.pdf becomes
                        // report.pdf.secf, which UnEncrypt turns back into report.pdf.
                        output = file + ".secf";
                        CryptoHelper.EncryptFile(file, output, key, iv);
                        Console.Write("true");

                        try
                        {
                            // The plain file is deleted only after EncryptFile returns without
                            // throwing.
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Unable to delete crypted file : " + file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Write("false " + ex.Message);
                    }

                    Console.WriteLine("");
                }
            }
        }
    }
}
