/*
 * Derives PBKDF2-SHA256 password hashes with a fresh random salt and returns both as Base64
 * strings. Verify decodes the stored pair and compares the result in fixed time, and MeetsPolicy
 * checks the format of new passwords.
 */
using System.Security.Cryptography;

namespace Norvato.Gestor.Services;

public static class PasswordHasher
{
    /// <summary>
    /// No iteration count is stored with a hash, so changing this constant makes every existing
    /// hash fail Verify.
    /// </summary>
    private const int Iterations = 210_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static (string Hash, string Salt) Hash(string password)
    {
        // A new salt on each call means hashing the same password twice gives different results.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            HashSize);

        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    public static bool Verify(string password, string expectedHash, string expectedSalt)
    {
        if (string.IsNullOrWhiteSpace(password) ||
            string.IsNullOrWhiteSpace(expectedHash) ||
            string.IsNullOrWhiteSpace(expectedSalt))
        {
            return false;
        }

        try
        {
            byte[] salt = Convert.FromBase64String(expectedSalt);
            byte[] expected = Convert.FromBase64String(expectedHash);
            // The output length is taken from the stored hash rather than HashSize, so a hash of
            // any decoded length can still be checked.
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                Iterations,
                HashAlgorithmName.SHA256,
                expected.Length);

            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static bool MeetsPolicy(string password, out string error)
    {
        // Exactly six characters, each accepted by char.IsDigit; "445526" passes and "12345a"
        // fails.
        if (string.IsNullOrWhiteSpace(password) ||
            password.Length != 6 ||
            password.Any(character => !char.IsDigit(character)))
        {
            error = "A senha deve ter exatamente 6 números, por exemplo: 445526.";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
