// Stand-in for the real key server, which cannot be reached here: it serves the keys, keystreams
// and extension variants of a JSON data file on 127.0.0.1, in the form the decrypter reads.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace KeyServer
{
    internal static class Program
    {
        /// <summary>
        /// Usage: KeyServer.exe PORT DATAFILE. Serves until the process is ended.
        /// </summary>
        private static void Main(string[] args)
        {
            JObject data = JObject.Parse(File.ReadAllText(args[1]));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Key server listening on http://127.0.0.1:{args[0]}/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                JToken answer = Answer(data, context.Request.Url.AbsolutePath);
                context.Response.StatusCode = answer == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes(answer?.ToString() ?? "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// /keys/stopdjvu/{id}, /keys/stopdjvu/{id}/keystreams and /keys/stopdjvu/{.extension}/version;
        /// null for anything else.
        /// </summary>
        private static JToken Answer(JObject data, string path)
        {
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length < 3 || parts[0] != "keys" || parts[1] != "stopdjvu")
            {
                return null;
            }
            string name = parts[2];
            if (parts.Length == 3)
            {
                return new JArray(data["keys"].Where(k => (string)k["id"] == name));
            }
            if (parts.Length == 4 && parts[3] == "keystreams")
            {
                return new JArray(data["keystreams"].Where(k => (string)k["id"] == name));
            }
            if (parts.Length == 4 && parts[3] == "version")
            {
                return data["versions"]?[name];
            }
            return null;
        }
    }
}
