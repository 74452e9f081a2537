using System.Security.Cryptography;

/// <summary>Checks the manifest's RSA PKCS#1 v1.5 signature over SHA-256 against ManifestKey.</summary>
public static class ManifestSignature
{
    /// <summary>Always ManifestKey.PublicKeyXml in the program; only a test's own call puts its key here.</summary>
    internal static string KeyXml = ManifestKey.PublicKeyXml;

    public static bool Verify(byte[] data, byte[] signature)
    {
        try
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(KeyXml);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch { return false; }
    }
}
