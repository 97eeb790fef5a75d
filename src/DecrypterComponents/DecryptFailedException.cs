using System;

namespace DecrypterComponents
{
    /// <summary>
    /// A file that was recognised but cannot be decrypted; the message tells the user why.
    /// </summary>
    public class DecryptFailedException : Exception
    {
        public DecryptFailedException(string message) : base(message)
        {
        }
    }
}
