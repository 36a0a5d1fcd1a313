// Stands in for the SYREVIA sign-in service: hands out bearer tokens and knows the ones it handed out.
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SyreviaServer
{
    public class TokenIssuer
    {
        private readonly object locker = new object();
        private readonly HashSet<string> issued = new HashSet<string>();

        public string Issue()
        {
            string token = System.Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            lock (locker)
            {
                issued.Add(token);
            }
            return token;
        }

        public bool IsValid(string token)
        {
            lock (locker)
            {
                return issued.Contains(token);
            }
        }
    }
}
