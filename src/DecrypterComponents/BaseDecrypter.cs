using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DecrypterComponents
{
    /// <summary>
    /// The outcome of one supported file: DecryptedPath when it was decrypted, else Error.
    /// </summary>
    public class DecryptResult
    {
        public string FilePath;
        public string DecryptedPath;
        public string Error;
    }

    /// <summary>
    /// Walks the chosen locations and decrypts each supported file through the family's
    /// DecryptStream.
    /// </summary>
    public abstract class BaseDecrypter
    {
        private readonly BaseConfig config;

        protected BaseDecrypter(BaseConfig config)
        {
            this.config = config;
        }

        public virtual bool FileIsSupported(string filePath)
        {
            return true;
        }

        /// <summary>
        /// Drops the last extension: "photo.jpg.djvu" becomes "photo.jpg".
        /// </summary>
        public virtual string GetDecryptedPath(string filePath, BaseKeyFile keyFile)
        {
            return filePath.Substring(0, filePath.Length - Path.GetExtension(filePath).Length);
        }

        /// <summary>
        /// Runs once, before the main window opens.
        /// </summary>
        public virtual void PreRun()
        {
        }

        /// <summary>
        /// Runs at the start of every run, with the config's key file.
        /// </summary>
        public virtual void PreComputeKey(ref BaseKeyFile keyFile)
        {
        }

        /// <summary>
        /// Decrypts outputStream in place: it is a writable, seekable copy of inputStream at
        /// position 0. A failure throws.
        /// </summary>
        public abstract void DecryptStream(Stream inputStream, Stream outputStream, string encryptedFilePath, BaseKeyFile keyFile);

        /// <summary>
        /// Decrypts every supported file in the locations, folders with their subfolders, and
        /// reports one result a supported file. One file's failure does not stop the run.
        /// </summary>
        public List<DecryptResult> Decrypt(IEnumerable<string> locations)
        {
            BaseKeyFile keyFile = config.KeyFile;
            PreComputeKey(ref keyFile);

            List<DecryptResult> results = new List<DecryptResult>();
            foreach (string location in locations)
            {
                // Listed before decrypting, so that files written by this run are not walked.
                string[] files = Directory.Exists(location)
                    ? Directory.GetFiles(location, "*", SearchOption.AllDirectories)
                    : new[] { location };
                foreach (string file in files.Where(FileIsSupported))
                {
                    results.Add(DecryptFile(file, keyFile));
                }
            }
            return results;
        }

        /// <summary>
        /// Decrypts a copy beside the target and moves it into place only when it succeeded, so
        /// a failure leaves no partial output and the encrypted file as it was.
        /// </summary>
        private DecryptResult DecryptFile(string filePath, BaseKeyFile keyFile)
        {
            string decryptedPath = GetDecryptedPath(filePath, keyFile);
            string tempPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(decryptedPath)), Path.GetRandomFileName());
            try
            {
                File.Copy(filePath, tempPath);
                using (FileStream inputStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (FileStream outputStream = new FileStream(tempPath, FileMode.Open, FileAccess.ReadWrite))
                {
                    DecryptStream(inputStream, outputStream, filePath, keyFile);
                }
                if (File.Exists(decryptedPath))
                {
                    File.Replace(tempPath, decryptedPath, null);
                }
                else
                {
                    File.Move(tempPath, decryptedPath);
                }
                return new DecryptResult { FilePath = filePath, DecryptedPath = decryptedPath };
            }
            catch (Exception e)
            {
                File.Delete(tempPath);
                return new DecryptResult { FilePath = filePath, Error = e.Message };
            }
        }
    }
}
