/*
 * Makes a token from 32 cryptographically random bytes, which come out as 44 Base64 characters.
 */
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security
{
    public class TokenGenerator
    {
        public string Generate() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    }
}
