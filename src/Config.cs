/*
 * Configuration supplying the ransomware name and passing the key file to BaseConfig.
 */
using DecrypterComponents;

namespace STOPDjvu
{
    internal class Config : BaseConfig
    {
        public override string RansomwareName { get; set; } = "STOP Djvu";

        public Config(BaseKeyFile keyFile) : base(keyFile)
        {
        }
    }
}
