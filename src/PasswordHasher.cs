using System;
using System.Security.Cryptography;
using System.Text;

public sealed class PasswordHasher {

    public PasswordHasher() {
    }

    /// <summary>
    /// Sixteen random bytes encode to a 24-character Base64 string ending in "==".
    /// </summary>
    public string GenerateToken() {
        RNGCryptoServiceProvider generator = new RNGCryptoServiceProvider();
        byte[] buffer = new byte[16];
        generator.GetBytes(buffer);
        return Convert.ToBase64String(buffer);
    }

    public string HashPassword(string password, string salt) {
        byte[] input = Encoding.UTF8.GetBytes(password + salt);
        SHA256Managed sha = new SHA256Managed();
        byte[] hash = sha.ComputeHash(input);
        // This makes three SHA-256 rounds in all. Changing the round count or the input order
        // breaks every stored hash.
        for (int round = 0; round < 2; round++) {
            hash = sha.ComputeHash(hash);
        }
        return Convert.ToBase64String(hash);
    }

    public bool VerifyPassword(string password, string hash, string salt) {
        string computed = this.HashPassword(password, salt);
        return computed.Equals(hash);
    }
}
