// Decrypts the Steam passwords the panel stores encrypted.
public sealed class TripleDesCipher
{
    public string DecryptFromBase64(string text)
    {
        throw new System.NotImplementedException();
    }
}
