/*
 * Create either draws a random salt or takes the one it is given. Verify hashes the plain text
 * again with the stored salt and compares the result with the stored hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace FenbeRen.One.Users;

/// <summary>
/// A password hashed with PBKDF2 (SHA-256) and its salt, both as Base64.
/// </summary>
public record WrappedPassword(string Password, string Salt)
{
    /// <summary>
    /// 16 random bytes become a 24-character Base64 salt.
    /// </summary>
    public static WrappedPassword Create(string plain) => Create(plain, Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)));

    public static WrappedPassword Create(string plain, string salt) => new(Hash(plain, salt), salt);

    /// <summary>
    /// FixedTimeEquals takes the same time for equal-length inputs whatever their content, and
    /// gives false when the lengths differ.
    /// </summary>
    public static bool Verify(string plain, string password, string salt) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(plain, salt)), Encoding.ASCII.GetBytes(password));

    /// <summary>
    /// The salt's text, taken as UTF-8 bytes, is the PBKDF2 salt, rather than its decoded Base64
    /// bytes. So any string can serve as a salt, as the seeded root account shows.
    /// </summary>
    private static string Hash(string plain, string salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(plain, Encoding.UTF8.GetBytes(salt), 100_000, HashAlgorithmName.SHA256, 32));
}
