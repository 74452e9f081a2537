/// <summary>
/// RSA public key used to verify the signed launcher manifest.
/// </summary>
public static class ManifestKey
{
    /// <summary>
    /// RSA public key in XML key-value form, with the modulus and exponent base64-encoded. Being a
    /// const string, its value is copied into any assembly that reads it at compile time, so those
    /// must be rebuilt after a change.
    /// </summary>
    public const string PublicKeyXml = "<RSAKeyValue><Modulus>vm7HHnTUMyK8acceUzMYwiQYQi9HmASwuznab01BiVhLpMvfhLcGQnRNcffLO8c5iSwfz+0VKZJpUCJnEaOaHLPevHn5VFgqxN1j9iTmlIctqIpbn5FuWInrDvYDmaSRnOGEQ6LE2uomHd7/pPV3WgcSCb2jMXn73696iz25F3VGeJdPY/iujwIU4bzrxwqK+Ybz1J6WD6/sftKUTjOWIpVyrpYGcMpV/2uTIvku10Wesdh2sf0tMoVoXkIFG71wSK/IrQd39WqNcxQ6jkWmLrIHCMPotVSMMS0QSNh0j5hhEiNW3befbArlpYDcrTWOhoZ0n7lKcfXavvRsqYdB05h3gBp3/VqY979GYUfTZZe0GEJlTTCQwtNjTaIxb6qHs0133jr8tNlQmwF5TX7Y55TQOP1CcABGsfApEZ4Fm3bVIPTJ5DZJB2L/hSdugRFEDSTUnxMSQgQTqcXTskvGZzGQqwT/4JA34OqD6s1zulytu1Hoaeo9Nn08u3wNO3yT</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
