// Часть заменителя FirmaXadesNet: алгоритмы и подписант.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace FirmaXadesNet.Crypto
{
    /// <summary>
    /// Алгоритм хеширования: адрес XML-DSig и OID.
    /// </summary>
    public class DigestMethod
    {
        /// <summary>
        /// Only SHA1 and SHA256 exist in this stub, and SignatureMethod has only RSAwithSHA256,
        /// while FirmaXadesNet also offers SHA512 and the matching RSA signature methods.
        /// </summary>
        public static readonly DigestMethod SHA1 = new DigestMethod("SHA1", SignedXml.XmlDsigSHA1Url, "1.3.14.3.2.26");
        public static readonly DigestMethod SHA256 = new DigestMethod("SHA256", SignedXml.XmlDsigSHA256Url, "2.16.840.1.101.3.4.2.1");

        private DigestMethod(string name, string uri, string oid)
        {
            Name = name;
            URI = uri;
            Oid = oid;
        }

        public string Name { get; }
        public string URI { get; }
        public string Oid { get; }

        public byte[] ComputeHash(byte[] data)
        {
            using (var hash = HashAlgorithm.Create(Name))
                return hash.ComputeHash(data);
        }
    }

    /// <summary>
    /// Алгоритм подписи.
    /// </summary>
    public class SignatureMethod
    {
        public static readonly SignatureMethod RSAwithSHA256 = new SignatureMethod(SignedXml.XmlDsigRSASHA256Url, DigestMethod.SHA256);

        private SignatureMethod(string uri, DigestMethod digest)
        {
            URI = uri;
            DigestMethod = digest;
        }

        public string URI { get; }
        public DigestMethod DigestMethod { get; }
    }

    /// <summary>
    /// Подписант: сертификат с закрытым ключом.
    /// </summary>
    public class Signer : IDisposable
    {
        public Signer(X509Certificate2 certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
            if (!certificate.HasPrivateKey)
                throw new Exception("Сертификат не содержит закрытый ключ.");
            Certificate = certificate;
        }

        public X509Certificate2 Certificate { get; }

        public byte[] SignData(byte[] data, DigestMethod digest)
        {
            var key = Certificate.GetRSAPrivateKey();
            return key.SignData(data, new HashAlgorithmName(digest.Name), RSASignaturePadding.Pkcs1);
        }

        public void Dispose()
        {
        }
    }
}
