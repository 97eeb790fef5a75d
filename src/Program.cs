using System;
using System.Configuration;
using System.Windows.Forms;

namespace STOPDjvu
{
    internal static class Program
    {
        /// <summary>
        /// The paths on the command line are the locations listed at the start.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            KeyFile keyFile = new KeyFile();
            Config config = new Config(keyFile);
            Decrypter decrypter = new Decrypter(config);

            string keyServer = ConfigurationManager.AppSettings["KeyServer"];
            if (!string.IsNullOrEmpty(keyServer))
            {
                UseKeyServer(decrypter, keyServer);
            }

            Application.EnableVisualStyles();
            decrypter.PreRun();
            Application.Run(new MainForm(decrypter, config, args));
        }

        /// <summary>
        /// Points the three key server URLs at another base address; their paths stay.
        /// </summary>
        internal static void UseKeyServer(Decrypter decrypter, string baseAddress)
        {
            decrypter.KEYS_URL = Rebase(decrypter.KEYS_URL, baseAddress);
            decrypter.KEYSTREAMS_URL = Rebase(decrypter.KEYSTREAMS_URL, baseAddress);
            decrypter.VERSION_URL = Rebase(decrypter.VERSION_URL, baseAddress);
        }

        private static string Rebase(string url, string baseAddress)
        {
            return baseAddress.TrimEnd('/') + url.Substring(url.IndexOf('/', url.IndexOf("//") + 2));
        }
    }
}
