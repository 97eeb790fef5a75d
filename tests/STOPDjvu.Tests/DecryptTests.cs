/*
 * Tests that build encrypted files in the layout TestBench.Layout writes, serve the matching keys,
 * keystreams or extension versions through stubs/KeyServer, and check what Decrypter.Decrypt
 * writes and reports. They cover a key-derived file key, the RSA variant and its fallback, a
 * keystream chosen by ID and salt, the error text when nothing fits, which files are picked up,
 * and a server that stops between runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DecrypterComponents;
using Newtonsoft.Json.Linq;
using Xunit;
using static STOPDjvu.Tests.TestBench;

namespace STOPDjvu.Tests
{
    /// <summary>
    /// Each test makes encrypted files, serves their keys from the stand-in key server and
    /// decrypts them through the run, as the Decrypt button does.
    /// </summary>
    public class DecryptTests
    {
        /// <summary>
        /// A 40-character ID that the tests expect to be reported as an online ID, while OfflineId,
        /// ending in "t1", is expected to be reported as an offline one.
        /// </summary>
        private static readonly string OnlineId = new string('a', 40);
        private static readonly string OfflineId = new string('b', 38) + "t1";

        /// <summary>
        /// Not the RSA variant: the file key is the MD5 of the 5 salt bytes and the hex MD5 of the key.
        /// </summary>
        private static byte[] EncryptedWithKey(byte[] original, string key, string id)
        {
            // Salsa leaves the first 5 bytes unencrypted, so the encrypted file starts with the
            // same salt. Those 5 bytes plus the 32 ASCII hex characters of MD5("secret") make 37
            // bytes, which hash to 32 hex characters that become the 32-byte Salsa key.
            string fileKey = Md5Hex(original.Take(5).Concat(Ascii(Md5Hex(Ascii(key)))).ToArray());
            return Layout(Salsa(original, fileKey), null, id);
        }

        [Fact]
        public void KeyDecryptsFileBesideTheEncryptedOne()
        {
            byte[] original = RandomBytes(200000);
            using (TestBench bench = new TestBench(new JArray(Key(OnlineId, "secret", false))))
            {
                string encrypted = bench.Write("photo.jpg.djvu", EncryptedWithKey(original, "secret", OnlineId));

                DecryptResult result = Assert.Single(bench.Decrypter.Decrypt(new[] { bench.Folder }));

                Assert.Null(result.Error);
                Assert.Equal(Path.Combine(bench.Folder, "photo.jpg"), result.DecryptedPath);
                Assert.Equal(original, File.ReadAllBytes(result.DecryptedPath));
                Assert.True(File.Exists(encrypted));
            }
        }

        [Fact]
        public void RsaVariantTakesFileKeyFromRsaBlockElseSaltsRawKey()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                string privateKey = rsa.ToXmlString(true);
                // A GUID in N format is 32 hex characters, so it fills a 32-byte Salsa key and
                // also supplies an 8-character nonce.
                string fileKey = Guid.NewGuid().ToString("N");
                byte[] withBlock = RandomBytes(1000);
                byte[] badBlock = RandomBytes(1000);
                // Unlike EncryptedWithKey, the raw key text is salted without being hashed first;
                // the test expects this key whenever the RSA block cannot be used.
                string fallbackKey = Md5Hex(badBlock.Take(5).Concat(Ascii(privateKey)).ToArray());
                using (TestBench bench = new TestBench(new JArray(Key(OnlineId, privateKey, true))))
                {
                    // A 2048-bit RSA key encrypts to a 256-byte block, the size placed between the
                    // body and the ID.
                    bench.Write("a.doc.djvu", Layout(Salsa(withBlock, fileKey), rsa.Encrypt(Ascii(fileKey), true), OnlineId));
                    // This block did not come from rsa.Encrypt, so the test expects the decrypter
                    // to fall back to fallbackKey.
                    bench.Write("b.doc.djvu", Layout(Salsa(badBlock, fallbackKey), new byte[256], OnlineId));

                    Assert.All(bench.Decrypter.Decrypt(new[] { bench.Folder }), r => Assert.Null(r.Error));

                    Assert.Equal(withBlock, File.ReadAllBytes(Path.Combine(bench.Folder, "a.doc")));
                    Assert.Equal(badBlock, File.ReadAllBytes(Path.Combine(bench.Folder, "b.doc")));
                }
            }
        }

        [Fact]
        public void KeystreamWithTheFilesIdAndSaltDecrypts()
        {
            byte[] original = RandomBytes(1000);
            byte[] keystream = RandomBytes(153605);
            // XOR with zero leaves bytes 0 to 4 unchanged, so the encrypted file keeps the salt
            // stored in the matching entry. The length is 5 salt bytes plus the 153600 bytes that
            // Salsa covers, 153605 in all.
            Array.Clear(keystream, 0, 5);
            byte[] encrypted = original.Select((b, i) => (byte)(b ^ keystream[i])).ToArray();
            // Listed first, with the same ID but another salt: it must not be taken.
            JObject otherSalt = new JObject
            {
                ["id"] = OnlineId,
                ["salt"] = Convert.ToBase64String(original.Take(5).Select(b => (byte)~b).ToArray()),
                ["keystream"] = Convert.ToBase64String(new byte[153605])
            };
            JObject matching = new JObject
            {
                ["id"] = OnlineId,
                ["salt"] = Convert.ToBase64String(original.Take(5).ToArray()),
                ["keystream"] = Convert.ToBase64String(keystream)
            };
            // No keys are served, so only a keystream can decrypt the file.
            using (TestBench bench = new TestBench(new JArray(), new JArray(otherSalt, matching)))
            {
                bench.Write("notes.txt.djvu", Layout(encrypted, null, OnlineId));

                Assert.Null(Assert.Single(bench.Decrypter.Decrypt(new[] { bench.Folder })).Error);

                Assert.Equal(original, File.ReadAllBytes(Path.Combine(bench.Folder, "notes.txt")));
            }
        }

        [Fact]
        public void NoKeyNorKeystreamReportsWhyAndLeavesTheFileAlone()
        {
            // The assertions expect version 0 to mark .djvu files as the Old Variant and version 1
            // to mark .nwvr files as the New Variant.
            JObject versions = new JObject { [".djvu"] = 0, [".nwvr"] = 1 };
            using (TestBench bench = new TestBench(new JArray(), null, versions))
            {
                byte[] oldFile = Layout(RandomBytes(100), null, OnlineId);
                string oldPath = bench.Write("a.txt.djvu", oldFile);
                string offlinePath = bench.Write("b.txt.nwvr", Layout(RandomBytes(100), null, OfflineId));
                string onlinePath = bench.Write("c.txt.nwvr", Layout(RandomBytes(100), null, OnlineId));

                // File paths are passed instead of the folder so that the results come back in the
                // order given, since Decrypt walks the locations in order.
                var errors = bench.Decrypter.Decrypt(new[] { oldPath, offlinePath, onlinePath }).Select(r => r.Error).ToList();

                // Lower-case hex with no separators; for example, bytes 0A 1B give "0a1b".
                string firstBytes = Hex(oldFile.Take(5).ToArray());
                Assert.Equal("Unable to decrypt Old Variant ID: " + OnlineId + Environment.NewLine + "First 5 bytes: " + firstBytes, errors[0]);
                Assert.StartsWith("No key for New Variant offline ID: " + OfflineId, errors[1]);
                Assert.StartsWith("No key for New Variant online ID: " + OnlineId, errors[2]);
                Assert.Equal(oldFile, File.ReadAllBytes(oldPath));
                // Three files remain, so no failure left a decrypted file or a temporary copy
                // behind.
                Assert.Equal(3, Directory.GetFiles(bench.Folder).Length);
            }
        }

        [Fact]
        public void OnlyMarkedFilesWithAnIdAreTakenAndABareNameIsDecryptedInPlace()
        {
            byte[] original = RandomBytes(1000);
            using (TestBench bench = new TestBench(new JArray(Key(OnlineId, "secret", false))))
            {
                bench.Write("plain.txt", RandomBytes(1000));
                // This file is marked but its ID is all dashes; like the unmarked plain.txt, it is
                // expected to produce no result.
                bench.Write("noid.txt.djvu", Layout(RandomBytes(1000), null, new string('-', 40)));
                // A bare name with a single extension: the test expects the output to overwrite
                // the encrypted file. DecryptFile does this through File.Replace, because the
                // target already exists.
                string encrypted = bench.Write(Path.Combine("sub", "name.djvu"), EncryptedWithKey(original, "secret", OnlineId));

                DecryptResult result = Assert.Single(bench.Decrypter.Decrypt(new[] { bench.Folder }));

                Assert.Equal(encrypted, result.DecryptedPath);
                Assert.Equal(original, File.ReadAllBytes(encrypted));
                // Only plain.txt and noid.txt.djvu sit at the top level; GetFiles without a search
                // option does not look into sub.
                Assert.Equal(2, Directory.GetFiles(bench.Folder).Length);
            }
        }

        [Fact]
        public void ServerNotAnsweringFailsOnlyThatFileAndFetchedKeysStayForTheNextRun()
        {
            byte[] original = RandomBytes(1000);
            using (TestBench bench = new TestBench(new JArray(Key(OnlineId, "secret", false))))
            {
                string known = bench.Write("one.jpg.djvu", EncryptedWithKey(original, "secret", OnlineId));
                string unknown = bench.Write("two.jpg.djvu", Layout(RandomBytes(1000), null, OfflineId));
                // The first run fetches the key while the server still answers.
                Assert.Null(Assert.Single(bench.Decrypter.Decrypt(new[] { known })).Error);
                File.Delete(Path.Combine(bench.Folder, "one.jpg"));
                bench.StopServer();

                var results = bench.Decrypter.Decrypt(new[] { unknown, known });

                // The unknown ID needs the server, which has stopped, so only this file fails.
                Assert.False(string.IsNullOrEmpty(results[0].Error));
                // The key fetched in the first run still decrypts this file without the server.
                Assert.Null(results[1].Error);
                Assert.Equal(original, File.ReadAllBytes(Path.Combine(bench.Folder, "one.jpg")));
                Assert.False(File.Exists(Path.Combine(bench.Folder, "two.jpg")));
            }
        }
    }
}
