using System;
using System.Text;

namespace Dorvitec.Security
{
    public static class DorvitecDecEncryption
    {
        /// <summary>
        /// The config stores connection strings encoded: returns the UTF-8 text of the Base64 it is given.
        /// </summary>
        public static string Decode(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
    }
}
