using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security
{
    public class PasswordHasher
    {
        private const int Iterations = 100_000;

        /// <summary>
        /// PBKDF2 with SHA-256 and a random salt, as "iterations.salt.hash" (Base64).
        /// </summary>
        public string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
        }
    }
}
