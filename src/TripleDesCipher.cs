using System;
using System.Security.Cryptography;
using System.Text;

// Triple DES (ECB, PKCS7) with a key made from a passphrase (MD5): the cipher the panel and the
// monitor share for the Steam passwords they store.
public sealed class TripleDesCipher
{
    /// <summary>
    /// MD5 yields 16 bytes, which TripleDES takes as a two-key key, with the third key equal to the
    /// first.
    /// </summary>
    private readonly byte[] key;

    public TripleDesCipher() : this("RENVENIX Monitor")
    {
    }

    public TripleDesCipher(string passphrase)
    {
        using (MD5 md5 = MD5.Create())
            key = md5.ComputeHash(Encoding.UTF8.GetBytes(passphrase));
    }

    private ICryptoTransform Transform(bool encrypt)
    {
        // ECB uses no IV, so the passphrase alone decrypts what the other side encrypted.
        using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
            return encrypt ? des.CreateEncryptor() : des.CreateDecryptor();
    }

    /// <summary>
    /// PKCS7 pads up to the next multiple of 8 and adds a full block when already aligned: 5 bytes
    /// give 8, and 8 give 16.
    /// </summary>
    public byte[] Encrypt(byte[] plain)
    {
        using (ICryptoTransform transform = Transform(true))
            return transform.TransformFinalBlock(plain, 0, plain.Length);
    }

    /// <summary>
    /// A wrong key or a length that is not a multiple of 8 throws CryptographicException.
    /// </summary>
    public byte[] Decrypt(byte[] cipher)
    {
        using (ICryptoTransform transform = Transform(false))
            return transform.TransformFinalBlock(cipher, 0, cipher.Length);
    }

    public string EncryptToBase64(string text)
    {
        return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Input that is not Base64 throws FormatException.
    /// </summary>
    public string DecryptFromBase64(string text)
    {
        return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(text)));
    }
}
