/*
 * Key file type whose schema is empty, defining no stored fields.
 */
using System.Collections.Generic;
using DecrypterComponents;

namespace STOPDjvu
{
    internal class KeyFile : BaseKeyFile
    {
        protected override Dictionary<string, int> Schema { get; set; } = new Dictionary<string, int>();
    }
}
