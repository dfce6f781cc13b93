using System.Security.Cryptography;

namespace Norvato.Gestor.Services;

public static class PasswordHasher
{
    private const int Iterations = 210_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static (string Hash, string Salt) Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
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

        // Malformed Base64 in either stored value counts as a mismatch, not an error.
        try
        {
            var salt = Convert.FromBase64String(expectedSalt);
            var expected = Convert.FromBase64String(expectedHash);
            // Derives as many bytes as the stored hash holds. Iterations must equal the value used
            // when hashing, so changing it makes every stored PIN fail.
            var actual = Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                Iterations,
                HashAlgorithmName.SHA256,
                expected.Length);

            // Runs in fixed time, so timing doesn't reveal how many leading bytes matched.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static bool MeetsPolicy(string password, out string error)
    {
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
