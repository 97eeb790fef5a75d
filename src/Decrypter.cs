/*
 * Detects files whose tail holds a fixed marker and a 40-character alphanumeric ID, then restores
 * them by working on the output stream, reading and rewriting it. DecryptStream reads the ID and
 * first looks for a per-ID key fetched from a server, which feeds a Salsa20 decryption. Failing
 * that, it fetches keystreams matched by the file's first five bytes and combines them through
 * Crypto.Xor. If neither exists, it throws an error whose wording depends on the extension's
 * server-reported version and the ID's suffix. Keys, keystreams and versions are cached in lists
 * across files.
 */
using DecrypterComponents;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace STOPDjvu
{
    internal class Decrypter : BaseDecrypter
    {
        /// <summary>
        /// Compared with the last 38 bytes of a file; FILEMARKER_OFFSET is the negative of its
        /// length, for seeking from SeekOrigin.End.
        /// </summary>
        public byte[] FILEMARKER =
        {
            0x7b, 0x33, 0x36, 0x41, 0x36, 0x39, 0x38, 0x42, 0x39, 0x2d,
            0x44, 0x36, 0x37, 0x43, 0x2d, 0x34, 0x45, 0x30, 0x37, 0x2d,
            0x42, 0x45, 0x38, 0x32, 0x2d, 0x30, 0x45, 0x43, 0x35, 0x42,
            0x31, 0x34, 0x42, 0x34, 0x44, 0x46, 0x35, 0x7d
        };
        public const int FILEMARKER_OFFSET = -38;

        public const int ID_LEN = 40;
        /// <summary>
        /// The 40 ID bytes sit just before the 38 marker bytes, so the ID starts 40 + 38 = 78 bytes
        /// before the end.
        /// </summary>
        public const int ID_OFFSET = -78;

        public const int RSA_LEN = 256;
        /// <summary>
        /// A 256-byte RSA block sits before the ID and marker: 256 + 78 = 334 bytes from the end.
        /// </summary>
        public const int RSA_OFFSET = -334;

        /// <summary>
        /// Server-supplied keystream, usable only for a file whose first SALT_LEN bytes equal Salt
        /// and whose trailer ID equals ID.
        /// </summary>
        public struct KeyStreamStruct
        {
            public string ID;
            public byte[] Keystream;
            public byte[] Salt;
        }

        /// <summary>
        /// The first five bytes are the salt: Salsa decryption starts after them, and key
        /// derivation and keystream matching read them.
        /// </summary>
        public const int SALT_LEN = 5;

        public string KEYS_URL = "https://decrypter.example/keys/stopdjvu/{0}";
        public string KEYSTREAMS_URL = "https://decrypter.example/keys/stopdjvu/{0}/keystreams";

        /// <summary>
        /// Extension "*" matches any file extension in GetKey; RSAVariant selects the RSA-wrapped
        /// key path in DecryptWithKey.
        /// </summary>
        public struct KeyStruct
        {
            public string ID;
            public string Key;
            public string Extension;
            public bool RSAVariant;
        }

        public const int ENCRYPT_LIMIT = 153600; // Only first 150KiB are actually encrypted, rest will be left intact

        public string VERSION_URL = "https://decrypter.example/keys/stopdjvu/{0}/version";

        public enum VERSION
        {
            OLD,
            NEW
        }

        public struct VersionStruct
        {
            public string Extension;
            public VERSION Version;
        }

        public List<VersionStruct> Versions = new List<VersionStruct>();

        public List<KeyStruct> Keys = new List<KeyStruct>();
        /// <summary>
        /// IDs already sent to the key server, so each is requested at most once until
        /// PreComputeKey clears the list.
        /// </summary>
        public List<string> QueriedKeyIds = new List<string>();

        public List<KeyStreamStruct> KeyStreams = new List<KeyStreamStruct>();
        public List<string> QueriedKeyStreamIds = new List<string>();

        public Decrypter(BaseConfig config) : base(config)
        {
        }

        /// <summary>
        /// Supported only when the marker matches and the 78-byte-from-end region holds a valid ID.
        /// </summary>
        public override bool FileIsSupported(string filepath)
        {
            using (FileStream fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
            {
                byte[] fileMarker = new byte[FILEMARKER.Length];

                // Files shorter than the marker cannot carry it.
                if (fileStream.Length < Math.Abs(FILEMARKER_OFFSET))
                    return false;

                fileStream.Seek(FILEMARKER_OFFSET, SeekOrigin.End);
                fileStream.Read(fileMarker, 0, fileMarker.Length);

                return FILEMARKER.SequenceEqual(fileMarker) && !string.IsNullOrEmpty(GetFileID(fileStream));
            }
        }

        public override string GetDecryptedPath(string filePath, BaseKeyFile keyFile)
        {
            // With one extension left after stripping the last (e.g. "photo.abcd" gives "photo",
            // which has none), the path is returned unchanged; a name like "photo.jpg.abcd" goes
            // to the base class.
            if (string.IsNullOrEmpty(Path.GetExtension(Path.GetFileNameWithoutExtension(filePath))))
            {
                return filePath;
            }
            else
            {
                return base.GetDecryptedPath(filePath, keyFile);
            }
        }

        public override void PreRun()
        {
            if (MessageBox.Show(
                @"This decryptor can only decrypt files in the following cases:" + Environment.NewLine +
                Environment.NewLine +
                @"• The file was encrypted by an OFFLINE key we possess" + Environment.NewLine +
                Environment.NewLine +
                @"• The file matches file pairs you uploaded to our server" + Environment.NewLine +
                Environment.NewLine +
                Environment.NewLine +
                @"For Old Djvu, please upload encrypted / original file pairs to:" + Environment.NewLine +
                Environment.NewLine +
                @"https://decrypter.example/submit/stopdjvu/" + Environment.NewLine +
                Environment.NewLine +
                Environment.NewLine +
                @"If a file is skipped, there is no way to decrypt it at this time.",
                @"DISCLAIMER", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                // Any answer but OK ends the process with exit code 1, so the malware check never
                // runs.
                Environment.Exit(1);
                return;
            }
            MalwareHelper.CheckMalware();
        }

        public override void PreComputeKey(ref BaseKeyFile keyFile)
        {
            // Only the queried-ID lists are cleared, so IDs that found nothing are asked again
            // while keys and keystreams already fetched stay cached.
            QueriedKeyIds.Clear();
            QueriedKeyStreamIds.Clear();
        }

        public override void DecryptStream(Stream inputStream, Stream outputStream, string encryptedFilePath, BaseKeyFile keyFile)
        {
            // Files shorter than 78 bytes cannot hold the ID and marker trailer.
            if (inputStream.Length < Math.Abs(ID_OFFSET))
            {
                throw new Exception("File is not encrypted");
            }

            string id = GetFileID(inputStream);
            string ext = Path.GetExtension(encryptedFilePath);

            // A key takes precedence; keystreams are only queried when no key matches the ID and
            // extension.
            KeyStruct? key = GetKey(id, ext);

            if (key != null)
            {
                DecryptWithKey(outputStream, (KeyStruct)key);
            }
            else
            {
                byte[] fileSalt = GetFileSalt(inputStream);
                inputStream.Seek(0, SeekOrigin.Begin);
                KeyStreamStruct? keyStream = GetKeyStream(id, ext, fileSalt);

                if (keyStream != null)
                {
                    DecryptWithKeyStream(outputStream, (KeyStreamStruct)keyStream);
                }
                else
                {
                    string err = "";
                    // The version is looked up per extension only to word the error; an unlisted
                    // enum value falls to the NEW branch.
                    switch (GetVersion(ext))
                    {
                        case VERSION.OLD:
                            err = "Unable to decrypt Old Variant ID: " + id + Environment.NewLine +
                                  "First 5 bytes: " + Tools.ToHexString(fileSalt, false);
                            break;
                        default:
                        case VERSION.NEW:
                            if (IsPossiblyOfflineID(id))
                            {
                                err = "No key for New Variant offline ID: " + id +
                                      Environment.NewLine + "Notice: this ID appears be an offline ID, decryption MAY be possible in the future";
                            }
                            else
                            {
                                err = "No key for New Variant online ID: " + id +
                                      Environment.NewLine + "Notice: this ID appears to be an online ID, decryption is impossible";
                            }
                            break;
                    }

                    throw new DecryptFailedException(err);
                }
            }
        }

        /// <summary>
        /// RSA variant: the 256-byte block is decrypted with the key and its first 32 characters
        /// become the Salsa key, then 334 bytes are stripped. Otherwise the key comes from an
        /// MD5-derived password and 78 bytes are stripped.
        /// </summary>
        public void DecryptWithKey(Stream filestream, KeyStruct keyStruct)
        {
            string fileKey;
            if (keyStruct.RSAVariant)
            {
                try
                {
                    fileKey = GetDecryptedKey(filestream, keyStruct).Substring(0, 32);
                }
                catch (Exception)
                {
                    // Any RSA failure, including a bad key import, falls back to deriving the file
                    // key from the raw key string without MD5.
                    fileKey = GenerateSalsaFileKey(filestream, keyStruct.Key, false);
                }

                DecryptSalsaStream(filestream, fileKey, RSA_OFFSET);
            }
            else
            {
                fileKey = GenerateSalsaFileKey(filestream, keyStruct.Key, true);
                DecryptSalsaStream(filestream, fileKey, ID_OFFSET);
            }
        }

        /// <summary>
        /// Reads up to 153605 bytes from the current position, which callers leave at the start,
        /// and passes them through Crypto.Xor with the keystream. GetKeyStream only accepts
        /// keystreams whose first five bytes are zero, matching the plaintext salt region.
        /// </summary>
        public void DecryptWithKeyStream(Stream filestream, KeyStreamStruct keyStream)
        {
            int encryptedSize = ENCRYPT_LIMIT + SALT_LEN;
            byte[] encryptedBytes = new byte[encryptedSize];
            var read = filestream.Read(encryptedBytes, 0, encryptedSize);
            byte[] decryptedBytes = Crypto.Xor(encryptedBytes.Take(read).ToArray(), keyStream.Keystream, 0, 0);
            filestream.Seek(0, SeekOrigin.Begin);
            filestream.Write(decryptedBytes, 0, decryptedBytes.Length);
            // Strips the 78-byte ID and marker trailer.
            filestream.SetLength(filestream.Length + ID_OFFSET);
        }

        /// <summary>
        /// The key string's ASCII characters are the Salsa20 key (32 hex characters from
        /// GenerateSalsaFileKey give 32 bytes) and its first 8 characters are the IV. At most
        /// 153600 bytes after the salt are decrypted; the rest of the file is left alone.
        /// </summary>
        public void DecryptSalsaStream(Stream filestream, String key, int bytesToRemove)
        {
            byte[] pwd = Encoding.ASCII.GetBytes(key);
            byte[] iv = Encoding.ASCII.GetBytes(key.Substring(0, 8));

            //read & decrypt
            filestream.Seek(SALT_LEN, SeekOrigin.Begin);
            byte[] filecontent = new byte[ENCRYPT_LIMIT];
            // For a 1000-byte file, 995 bytes are read (trailer included) and written back, then
            // truncation removes the trailer, leaving 922.
            int readLength = filestream.Read(filecontent, 0, filecontent.Length);
            byte[] result;
            using (Crypto.Salsa20CryptoServiceProvider salsa = new Crypto.Salsa20CryptoServiceProvider())
            {
                using (MemoryStream ciphertextStream = new MemoryStream(filecontent))
                {
                    using (MemoryStream plaintextStream = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ciphertextStream, salsa.CreateDecryptor(pwd, iv), CryptoStreamMode.Read))
                        {
                            cs.CopyTo(plaintextStream, readLength);
                        }
                        // The ciphertext buffer is always 153600 bytes, so result can be longer
                        // than what was read; writing only readLength bytes keeps zero padding out
                        // of short files.
                        result = plaintextStream.ToArray();
                    }
                }
            }

            //write & truncate
            filestream.Seek(SALT_LEN, SeekOrigin.Begin);
            filestream.Write(result, 0, readLength);
            filestream.SetLength(filestream.Length - Math.Abs(bytesToRemove));
        }

        //Utility methods
        protected string GetFileID(Stream inputStream)
        {
            // Returns the 40 bytes at 78 from the end as text only if every byte is an ASCII
            // letter or digit, otherwise null. The regex is built as ^([a-zA-Z0-9]{40})$.
            byte[] buffer = new byte[ID_LEN];
            inputStream.Seek(ID_OFFSET, SeekOrigin.End);
            inputStream.Read(buffer, 0, buffer.Length);

            try
            {
                string s = Encoding.ASCII.GetString(buffer);
                return (Regex.IsMatch(s, $"^([a-zA-Z0-9]{{{buffer.Length}}})$") ? s : null);
            }
            catch
            {
                return null;
            }
        }

        protected byte[] GetFileSalt(Stream inputStream)
        {
            byte[] buffer = new byte[SALT_LEN];
            inputStream.Seek(0, SeekOrigin.Begin);
            inputStream.Read(buffer, 0, buffer.Length);

            return buffer;
        }

        protected bool IsPossiblyOfflineID(string id)
        {
            // IDs ending in "t1" are reported as possibly offline; this only changes the error
            // text.
            return id.EndsWith("t1");
        }

        protected VERSION GetVersion(string extension)
        {
            // A miss yields the default struct (null Extension), which is how a cache miss is
            // detected.
            VersionStruct thisVersion = Versions.FirstOrDefault(t => t.Extension == extension);

            if (!thisVersion.Equals(default(VersionStruct)))
            {
                return thisVersion.Version;
            }

            JValue versionResponse = (JValue)CallServer(VERSION_URL, extension, extension);
            // The server's integer is cast straight to the enum: 0 is OLD, 1 is NEW.
            thisVersion = new VersionStruct() { Extension = extension, Version = (VERSION)versionResponse.Value<int>() };
            Versions.Add(thisVersion);
            return thisVersion.Version;
        }

        protected KeyStruct? GetKey(string id, string extension)
        {
            // A key matches on the exact ID and either the same extension or "*".
            var match = Keys.FirstOrDefault(k => k.ID == id && (k.Extension == extension || k.Extension == "*"));
            if (!match.Equals(default(KeyStruct)))
            {
                return match;
            }

            if (!QueriedKeyIds.Contains(id))
            {
                // Every valid entry in the response is cached, whatever its extension, so later
                // files with the same ID and another extension can match without a new request.
                JArray Response = (JArray)CallServer(KEYS_URL, id, extension);
                QueriedKeyIds.Add(id);
                if (Response.HasValues)
                {
                    foreach (var result in Response)
                    {
                        try
                        {
                            // Entries without a 40-character id are skipped; entries missing other
                            // fields throw and are dropped by the catch.
                            if (result["id"]?.Value<string>().Length == ID_LEN)
                            {
                                Keys.Add(new KeyStruct()
                                {
                                    ID = result["id"].Value<string>(),
                                    Key = result["key"].Value<string>(),
                                    Extension = result["extension"].Value<string>(),
                                    RSAVariant = result["rsa"].Value<bool>()
                                });
                            }
                        }
                        catch
                        {
                            //Squelch
                        }
                    }

                    match = Keys.FirstOrDefault(k => k.ID == id && (k.Extension == extension || k.Extension == "*"));

                    if (!match.Equals(default(KeyStruct)))
                    {
                        return match;
                    }
                }
            }

            return null;
        }

        protected KeyStreamStruct? GetKeyStream(string id, string extension, byte[] salt)
        {
            // Each ID is requested once per run; the cache is searched afterward either way.
            if (!QueriedKeyStreamIds.Contains(id))
            {
                JArray Response = (JArray)CallServer(KEYSTREAMS_URL, id, extension);
                QueriedKeyStreamIds.Add(id);
                if (Response.HasValues)
                {
                    byte[] zeroPrefix = new byte[SALT_LEN];
                    foreach (var result in Response)
                    {
                        try
                        {
                            var kId = result["id"]?.Value<string>();
                            var kSalt = result["salt"]?.Value<string>().Base64DecodeBytes();
                            var kKeystream = result["keystream"]?.Value<string>().Base64DecodeBytes();

                            if (kId == null || kId.Length != ID_LEN)
                                continue;

                            if (kSalt == null || kSalt.Length != SALT_LEN)
                                continue;

                            // A keystream must cover the salt plus the encrypted region (153605
                            // bytes) and begin with five zero bytes, so applying it does not alter
                            // the salt.
                            if (kKeystream == null || kKeystream.Length != (ENCRYPT_LIMIT + SALT_LEN) || !kKeystream.Take(SALT_LEN).SequenceEqual(zeroPrefix))
                                continue;

                            KeyStreams.Add(new KeyStreamStruct
                            {
                                ID = kId,
                                Salt = kSalt,
                                Keystream = kKeystream
                            });
                        }
                        catch
                        {
                            // Squelch
                        }
                    }
                }
            }

            // Unlike GetKey, the extension is not compared; the file's first five bytes must equal
            // the stored salt.
            var match = KeyStreams.FirstOrDefault(k => k.ID == id && salt.SequenceEqual(k.Salt));
            if (!match.Equals(default(KeyStreamStruct)))
            {
                return match;
            }

            return null;
        }

        protected string GetDecryptedKey(Stream inputStream, KeyStruct keyStruct)
        {
            byte[] buffer = new byte[RSA_LEN];
            // The RSA block sits before the ID and marker trailer.
            inputStream.Seek(RSA_OFFSET, SeekOrigin.End);
            inputStream.Read(buffer, 0, buffer.Length);

            using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
            {
                try
                {
                    RSA.FromXmlString(keyStruct.Key);
                }
                catch (CryptographicException)
                {
                    // Import failures become a plain Exception, which DecryptWithKey catches to
                    // use its fallback key.
                    throw new Exception("Error importing key");
                }

                // The true argument selects OAEP padding.
                return Encoding.ASCII.GetString(RSA.Decrypt(buffer, true));
            }
        }

        /// <summary>
        /// The result is the hex MD5 of the file's five salt bytes followed by keyBytes; with
        /// useMd5, keyBytes is the hex text of MD5(password). MD5 is 16 bytes, so the hex key is 32
        /// characters. The stream is left positioned after the salt.
        /// </summary>
        protected string GenerateSalsaFileKey(Stream filestream, string password, bool useMd5)
        {
            byte[] keyBytes;
            if (useMd5)
            {
                byte[] md5Hash = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(password));
                keyBytes = Encoding.ASCII.GetBytes(md5Hash.ToHexString(false));
            }
            else
            {
                keyBytes = Encoding.ASCII.GetBytes(password);
            }

            byte[] hash = new byte[SALT_LEN + keyBytes.Length];
            filestream.Seek(0, SeekOrigin.Begin);
            filestream.Read(hash, 0, SALT_LEN);
            Buffer.BlockCopy(keyBytes, 0, hash, SALT_LEN, keyBytes.Length);
            return MD5.Create().ComputeHash(hash).ToHexString(false);
        }

        protected JToken CallServer(string url, string id, string extension)
        {
            // Sets TLS 1.2 process-wide before each request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var client = new WebClient())
            {
                // Only id is substituted into the URL. Callers cast the parsed token to JArray or
                // JValue, so any other JSON shape throws, as do network errors.
                return JToken.Parse(client.DownloadString(string.Format(url, id)));
            }
        }
    }
}
