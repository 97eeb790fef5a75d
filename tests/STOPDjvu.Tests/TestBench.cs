using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace STOPDjvu.Tests
{
    /// <summary>
    /// A temporary folder and stubs/KeyServer on a free 127.0.0.1 port, serving a data file
    /// written for one test, with a decrypter joined as Program.Main joins it and pointed there.
    /// </summary>
    internal sealed class TestBench : IDisposable
    {
        /// <summary>
        /// Layout writes the Marker as the last bytes of each encrypted file, after the ID.
        /// </summary>
        public const string Marker = "{36A698B9-D67C-4E07-BE82-0EC5B14B4DF5}";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly Decrypter Decrypter = new Decrypter(new Config(new KeyFile()));
        private readonly string dataPath = Path.GetTempFileName();
        private readonly Process server;
        private static readonly Random random = new Random();

        public TestBench(JArray keys, JArray keystreams = null, JObject versions = null)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(dataPath, new JObject
            {
                ["keys"] = keys,
                ["keystreams"] = keystreams ?? new JArray(),
                ["versions"] = versions ?? new JObject()
            }.ToString());

            // Binding to port 0 lets the system pick a free port; the probe is then stopped so the
            // server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeyServer.exe");
            // Under Mono the exe is run through the mono command with its path as the first
            // argument; elsewhere it is started directly.
            bool mono = Type.GetType("Mono.Runtime") != null;
            server = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, $"{(mono ? "\"" + exe + "\" " : "")}{port} \"{dataPath}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The server prints its address once it listens.
            server.StandardOutput.ReadLine();
            Program.UseKeyServer(Decrypter, $"http://127.0.0.1:{port}");
        }

        public string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public void StopServer()
        {
            // The server is checked first because Dispose calls StopServer again after a test may
            // already have stopped it.
            if (!server.HasExited)
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        public void Dispose()
        {
            StopServer();
            // The delete is recursive, so subfolders created by Write are removed too.
            Directory.Delete(Folder, true);
            File.Delete(dataPath);
        }

        public static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            random.NextBytes(bytes);
            return bytes;
        }

        public static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        /// <summary>
        /// BitConverter gives "0A-1B"; dropping the dashes and lowering the case gives "0a1b".
        /// </summary>
        public static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

        public static string Md5Hex(byte[] data) => Hex(MD5.Create().ComputeHash(data));

        public static JObject Key(string id, string key, bool rsa) =>
            new JObject { ["id"] = id, ["key"] = key, ["extension"] = ".djvu", ["rsa"] = rsa };

        /// <summary>
        /// Encrypts bytes 5 to 153604 with Salsa20, the ASCII file key being the key and its first
        /// 8 characters the nonce.
        /// </summary>
        public static byte[] Salsa(byte[] original, string fileKey)
        {
            byte[] body = (byte[])original.Clone();
            Salsa20Engine engine = new Salsa20Engine();
            // With the 32-character file keys the tests use, the key is 32 ASCII bytes and the
            // nonce is its first 8 characters.
            engine.Init(true, new ParametersWithIV(new KeyParameter(Ascii(fileKey)), Ascii(fileKey.Substring(0, 8))));
            // Min stops at the end of the data: a 1000-byte file gets bytes 5 to 999 encrypted,
            // while a 200000-byte file gets only bytes 5 to 153604 and the rest stays plain.
            engine.ProcessBytes(body, 5, Math.Min(153600, body.Length - 5), body, 5);
            return body;
        }

        /// <summary>
        /// The encrypted body, then the RSA block when there is one, the ID and the marker.
        /// </summary>
        public static byte[] Layout(byte[] body, byte[] rsaBlock, string id) =>
            body.Concat(rsaBlock ?? new byte[0]).Concat(Ascii(id + Marker)).ToArray();
    }
}
