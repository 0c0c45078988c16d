// Stand-in for the SecureExchanges SDK's RSAKeys (the public half of an RSA key, as XML and as PEM).
namespace SecureExchangesSDK.Models.Transport
{
    public class RSAKeys
    {
        /// <summary>RSAKeyValue XML of the public key.</summary>
        public string XmlPublicKey { get; set; }

        /// <summary>The same key as PEM ("-----BEGIN PUBLIC KEY-----").</summary>
        public string PEMPublicKey { get; set; }
    }
}
