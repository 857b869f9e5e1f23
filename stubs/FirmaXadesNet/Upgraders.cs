// Часть заменителя FirmaXadesNet: повышение подписи до XAdES-T штампом времени службы TSA (RFC 3161).
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.Xml;
using FirmaXadesNet.Clients;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Upgraders.Parameters;
using Microsoft.Xades;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;

namespace FirmaXadesNet.Upgraders
{
    public enum SignatureFormat
    {
        XadesT
    }

    public class XadesUpgraderService
    {
        /// <summary>
        /// Добавляет в неподписанные свойства подписи xades:SignatureTimeStamp над её ds:SignatureValue.
        /// </summary>
        public void Upgrade(SignatureDocument sigDocument, SignatureFormat format, UpgradeParameters parameters)
        {
            // The format argument is never read, so this stub always upgrades to XAdES-T. Here
            // SignatureFormat has only XadesT, while FirmaXadesNet's upgrader also handles
            // XadesXL, which adds certificate and revocation data.
            var signature = sigDocument.XadesSignature.GetSignatureElement();
            var signatureValue = XmlSigning.Child(signature, "SignatureValue", SignedXml.XmlDsigNamespaceUrl);
            var hash = parameters.DigestMethod.ComputeHash(XmlSigning.Canonicalize(signatureValue));
            var token = parameters.TimeStampClient.GetTimeStamp(hash, parameters.DigestMethod);

            var stamp = sigDocument.Document.CreateElement("xades", "SignatureTimeStamp", XadesSignedXml.XadesNamespaceUri);
            stamp.SetAttribute("Id", "SignatureTimeStamp-" + Guid.NewGuid());
            XmlSigning.Ds(stamp, "CanonicalizationMethod").SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
            XmlSigning.Xades(stamp, "EncapsulatedTimeStamp").InnerText = Convert.ToBase64String(token);
            XmlSigning.UnsignedSignatureProperties(signature).AppendChild(stamp);

            sigDocument.XadesSignature = new XadesSignedXml(sigDocument.Document);
            sigDocument.XadesSignature.LoadXml(signature);
        }
    }
}

namespace FirmaXadesNet.Upgraders.Parameters
{
    public class UpgradeParameters
    {
        public TimeStampClient TimeStampClient { get; set; }
        public DigestMethod DigestMethod { get; set; } = DigestMethod.SHA256;
    }
}

namespace FirmaXadesNet.Clients
{
    /// <summary>
    /// Клиент службы штампов времени: запрос RFC 3161 по HTTP.
    /// </summary>
    public class TimeStampClient
    {
        private readonly string url;

        public TimeStampClient(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// Запрашивает штамп над хешем и возвращает закодированный токен (с сертификатом TSA).
        /// </summary>
        public byte[] GetTimeStamp(byte[] hash, DigestMethod digestMethod)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var request = generator.Generate(digestMethod.Oid, hash, BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            var data = request.GetEncoded();

            var http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "POST";
            http.ContentType = "application/timestamp-query";
            http.ContentLength = data.Length;
            using (var stream = http.GetRequestStream())
                stream.Write(data, 0, data.Length);

            using (var response = http.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                var answer = new TimeStampResponse(ms.ToArray());
                answer.Validate(request);
                if (answer.TimeStampToken == null)
                    throw new Exception("Служба штампов времени отказала: " + answer.GetStatusString());
                return answer.TimeStampToken.GetEncoded();
            }
        }
    }
}
