/// <summary>signature.json: the manifest's RSA signature in base64.</summary>
public class SignatureFile
{
    public string sig;
}
