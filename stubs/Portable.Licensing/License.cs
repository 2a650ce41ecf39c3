// Stand-in for Portable.Licensing, which no registry serves here: only the members that WebApiLORVEVIK calls.
// ECDSA keys and signatures come from Portable.BouncyCastle; the licence is an XML document.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Portable.Licensing.Security.Cryptography
{
    public class KeyGenerator
    {
        private readonly ECKeyPairGenerator generator = new ECKeyPairGenerator();

        public static KeyGenerator Create()
        {
            var keyGenerator = new KeyGenerator();
            keyGenerator.generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            return keyGenerator;
        }

        public KeyPair GenerateKeyPair()
        {
            return new KeyPair(generator.GenerateKeyPair());
        }
    }

    public class KeyPair
    {
        private readonly AsymmetricCipherKeyPair keyPair;

        internal KeyPair(AsymmetricCipherKeyPair keyPair)
        {
            this.keyPair = keyPair;
        }

        public string ToEncryptedPrivateKeyString(string passPhrase)
        {
            var salt = new byte[16];
            new SecureRandom().NextBytes(salt);
            return Convert.ToBase64String(PrivateKeyFactory.EncryptKey(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc.Id,
                passPhrase.ToCharArray(), salt, 10000, keyPair.Private));
        }

        public string ToPublicKeyString()
        {
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public).GetDerEncoded());
        }
    }
}

namespace Portable.Licensing
{
    public class License
    {
        private readonly XElement xml = new XElement("License");

        public static License New()
        {
            return new License();
        }

        public License WithUniqueIdentifier(Guid id)
        {
            xml.SetElementValue("Id", id);
            return this;
        }

        public License WithAdditionalAttributes(IDictionary<string, string> attributes)
        {
            var element = new XElement("LicenseAttributes");
            foreach (var attribute in attributes)
                element.Add(new XElement("Attribute", new XAttribute("name", attribute.Key), attribute.Value));
            xml.Add(element);
            return this;
        }

        public License LicensedTo(string name, string email)
        {
            xml.Add(new XElement("Customer", new XElement("Name", name), new XElement("Email", email)));
            return this;
        }

        public License CreateAndSignWithPrivateKey(string privateKey, string passPhrase)
        {
            var key = PrivateKeyFactory.DecryptKey(passPhrase.ToCharArray(), Convert.FromBase64String(privateKey));
            var signer = SignerUtilities.GetSigner("SHA256withECDSA");
            signer.Init(true, key);
            var data = System.Text.Encoding.UTF8.GetBytes(xml.ToString(SaveOptions.DisableFormatting));
            signer.BlockUpdate(data, 0, data.Length);
            xml.Add(new XElement("Signature", Convert.ToBase64String(signer.GenerateSignature())));
            return this;
        }

        public override string ToString()
        {
            return xml.ToString();
        }
    }
}
