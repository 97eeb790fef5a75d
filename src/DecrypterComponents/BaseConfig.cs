namespace DecrypterComponents
{
    /// <summary>
    /// What a decrypter needs to know of its family: the name it shows and its key file.
    /// </summary>
    public abstract class BaseConfig
    {
        public BaseKeyFile KeyFile { get; }

        public abstract string RansomwareName { get; set; }

        protected BaseConfig(BaseKeyFile keyFile)
        {
            KeyFile = keyFile;
        }
    }
}
