using System.Collections.Generic;

namespace DecrypterComponents
{
    /// <summary>
    /// The key material of one ransomware family, handed to the decrypter on every run.
    /// </summary>
    public abstract class BaseKeyFile
    {
        /// <summary>
        /// The family's key-file fields and their sizes.
        /// </summary>
        protected abstract Dictionary<string, int> Schema { get; set; }
    }
}
