// Заменитель System.IO.Packaging.PackageDigitalSignatureManager для Mono, где WindowsBase
// бросает NotImplementedException. Только чтение: подписи пакета OPC (.docx, .xlsx) находятся через
// связь digital-signature/origin, сертификат подписанта берётся из части подписи (ds:X509Certificate)
// или из связанной с ней части сертификата.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace System.IO.Packaging
{
    public class PackageDigitalSignatureManager
    {
        private const string OriginRelationship = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        private const string SignatureRelationship = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
        private const string CertificateRelationship = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/certificate";

        public PackageDigitalSignatureManager(Package package)
        {
            var signatures = new List<PackageDigitalSignature>();
            foreach (var origin in package.GetRelationshipsByType(OriginRelationship))
            {
                var originPart = package.GetPart(PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), origin.TargetUri));
                foreach (var sigRel in originPart.GetRelationshipsByType(SignatureRelationship))
                {
                    var sigPart = package.GetPart(PackUriHelper.ResolvePartUri(originPart.Uri, sigRel.TargetUri));
                    signatures.Add(new PackageDigitalSignature(ReadSigner(package, sigPart)));
                }
            }
            Signatures = new ReadOnlyCollection<PackageDigitalSignature>(signatures);
        }

        public ReadOnlyCollection<PackageDigitalSignature> Signatures { get; }

        private static X509Certificate ReadSigner(Package package, PackagePart sigPart)
        {
            var xml = new XmlDocument();
            using (var stream = sigPart.GetStream(FileMode.Open, FileAccess.Read))
                xml.Load(stream);
            var data = xml.GetElementsByTagName("X509Certificate", "http://www.w3.org/2000/09/xmldsig#");
            if (data.Count > 0)
                return new X509Certificate2(Convert.FromBase64String(data[0].InnerText));

            foreach (var certRel in sigPart.GetRelationshipsByType(CertificateRelationship))
            {
                var certPart = package.GetPart(PackUriHelper.ResolvePartUri(sigPart.Uri, certRel.TargetUri));
                using (var stream = certPart.GetStream(FileMode.Open, FileAccess.Read))
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return new X509Certificate2(ms.ToArray());
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Only Signer is exposed here, while the WindowsBase PackageDigitalSignature also has members
    /// such as Verify, SignedParts and SigningTime.
    /// </summary>
    public class PackageDigitalSignature
    {
        internal PackageDigitalSignature(X509Certificate signer)
        {
            Signer = signer;
        }

        public X509Certificate Signer { get; }
    }
}
