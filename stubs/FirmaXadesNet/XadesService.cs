// Заменитель библиотеки FirmaXadesNet (не предоставляется ни одним реестром пакетов здесь).
// Только члены, которые вызывает программа: подпись XAdES-BES (RSA-SHA256) элемента по Id,
// встречная подпись, загрузка подписей документа и их проверка. Криптографию выполняют
// System.Security.Cryptography и System.Security.Cryptography.Xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Signature.Parameters;
using Microsoft.Xades;

namespace FirmaXadesNet
{
    public class XadesService
    {
        /// <summary>
        /// Id подписи, созданной последним вызовом Sign или CounterSign.
        /// </summary>
        public string SignatureId { get; private set; }

        public SignatureDocument Sign(Stream input, SignatureParameters parameters)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(input);

            var target = (XmlElement)doc.SelectSingleNode("//*[@Id='" + parameters.ElementIdToSign + "']");
            if (target == null)
                throw new Exception("Не найден элемент для подписи: " + parameters.ElementIdToSign);

            // parameters.SignaturePackaging is never read in this stub. The ds:Signature always
            // goes in as the last child of the document root, with a reference to the element that
            // has the given Id. FirmaXadesNet instead chooses the placement and the reference from
            // the packaging, which can be enveloped, enveloping or detached.
            var signature = BuildSignature(doc, doc.DocumentElement, "#" + parameters.ElementIdToSign, null, "XadesObjectId-", parameters);
            return new SignatureDocument(doc, signature);
        }

        public SignatureDocument CounterSign(SignatureDocument sigDocument, SignatureParameters parameters)
        {
            var doc = sigDocument.Document;
            var parent = sigDocument.XadesSignature.GetSignatureElement();
            var signatureValue = XmlSigning.Child(parent, "SignatureValue", SignedXml.XmlDsigNamespaceUrl);

            var container = doc.CreateElement("xades", "CounterSignature", XadesSignedXml.XadesNamespaceUri);
            XmlSigning.UnsignedSignatureProperties(parent).AppendChild(container);

            BuildSignature(doc, container, "#" + signatureValue.GetAttribute("Id"), "http://uri.etsi.org/01903#CountersignedSignature", "CounterSignature-XadesObjectId-", parameters);
            return new SignatureDocument(doc, parent);
        }

        private XmlElement BuildSignature(XmlDocument doc, XmlElement parent, string uri, string type, string objectPrefix, SignatureParameters parameters)
        {
            var id = Guid.NewGuid().ToString();
            var cert = parameters.Signer.Certificate;
            var digest = parameters.SignatureMethod.DigestMethod;

            var signature = XmlSigning.Ds(doc, "Signature");
            signature.SetAttribute("xmlns:ds", SignedXml.XmlDsigNamespaceUrl);
            signature.SetAttribute("Id", "Signature-" + id);
            parent.AppendChild(signature);

            var signedInfo = XmlSigning.Ds(signature, "SignedInfo");
            XmlSigning.Ds(signedInfo, "CanonicalizationMethod").SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
            XmlSigning.Ds(signedInfo, "SignatureMethod").SetAttribute("Algorithm", parameters.SignatureMethod.URI);
            var content = AddReference(signedInfo, "Reference-" + id, uri, type, digest);
            var properties = AddReference(signedInfo, null, "#SignedProperties-" + id, XadesSignedXml.SignedPropertiesType, digest);

            var signatureValue = XmlSigning.Ds(signature, "SignatureValue");
            signatureValue.SetAttribute("Id", "SignatureValue-" + id);
            XmlSigning.Ds(XmlSigning.Ds(XmlSigning.Ds(signature, "KeyInfo"), "X509Data"), "X509Certificate").InnerText = Convert.ToBase64String(cert.RawData);

            var obj = XmlSigning.Ds(signature, "Object");
            obj.SetAttribute("Id", objectPrefix + id);
            var qp = XmlSigning.Xades(obj, "QualifyingProperties");
            qp.SetAttribute("xmlns:xades", XadesSignedXml.XadesNamespaceUri);
            qp.SetAttribute("Target", "#Signature-" + id);
            var signedProperties = XmlSigning.Xades(qp, "SignedProperties");
            signedProperties.SetAttribute("Id", "SignedProperties-" + id);
            var ssp = XmlSigning.Xades(signedProperties, "SignedSignatureProperties");
            XmlSigning.Xades(ssp, "SigningTime").InnerText = XmlConvert.ToString(parameters.SigningDate, XmlDateTimeSerializationMode.Local);
            var certDigest = XmlSigning.Xades(XmlSigning.Xades(XmlSigning.Xades(ssp, "SigningCertificate"), "Cert"), "CertDigest");
            XmlSigning.Ds(certDigest, "DigestMethod").SetAttribute("Algorithm", digest.URI);
            XmlSigning.Ds(certDigest, "DigestValue").InnerText = Convert.ToBase64String(digest.ComputeHash(cert.RawData));
            var issuerSerial = XmlSigning.Xades((XmlElement)certDigest.ParentNode, "IssuerSerial");
            XmlSigning.Ds(issuerSerial, "X509IssuerName").InnerText = cert.Issuer;
            XmlSigning.Ds(issuerSerial, "X509SerialNumber").InnerText = new Org.BouncyCastle.Math.BigInteger(cert.SerialNumber, 16).ToString();

            // Дайджесты ссылок и значение подписи считаются по элементам в том месте документа, где они стоят.
            XmlSigning.SetDigest(content, doc.SelectSingleNode("//*[@Id='" + uri.Substring(1) + "']"), digest);
            XmlSigning.SetDigest(properties, signedProperties, digest);
            signatureValue.InnerText = Convert.ToBase64String(parameters.Signer.SignData(XmlSigning.Canonicalize(signedInfo, true), digest));

            SignatureId = "Signature-" + id;
            return signature;
        }

        private static XmlElement AddReference(XmlElement signedInfo, string id, string uri, string type, DigestMethod digest)
        {
            var reference = XmlSigning.Ds(signedInfo, "Reference");
            if (id != null)
                reference.SetAttribute("Id", id);
            if (type != null)
                reference.SetAttribute("Type", type);
            reference.SetAttribute("URI", uri);
            XmlSigning.Ds(XmlSigning.Ds(reference, "Transforms"), "Transform").SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
            XmlSigning.Ds(reference, "DigestMethod").SetAttribute("Algorithm", digest.URI);
            XmlSigning.Ds(reference, "DigestValue");
            return reference;
        }

        public SignatureDocument[] Load(XmlDocument document)
        {
            var result = new List<SignatureDocument>();
            foreach (XmlElement element in document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
                result.Add(new SignatureDocument(document, element));
            return result.ToArray();
        }

        public SignatureDocument[] Load(Stream input)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(input);
            return Load(doc);
        }

        public ValidationResult Validate(SignatureDocument sigDocument)
        {
            var cert = sigDocument.XadesSignature.GetSigningCertificate();
            var signedXml = new SignedXml(sigDocument.Document);
            signedXml.LoadXml(sigDocument.XadesSignature.GetSignatureElement());
            bool valid;
            try
            {
                // This stub checks only the XML-DSig signature value and its reference digests,
                // against the first KeyInfo certificate. Because verifySignatureOnly is true,
                // certificate validity is not checked, and neither the SigningCertificate digest
                // nor any time stamp is checked. The message is always one of two fixed strings,
                // whereas FirmaXadesNet's Validate also checks the XAdES properties and time
                // stamps.
                valid = cert != null && signedXml.CheckSignature(cert, true);
            }
            catch (CryptographicException)
            {
                valid = false;
            }
            return valid
                ? new ValidationResult { IsValid = true, Message = "Подпись действительна." }
                : new ValidationResult { IsValid = false, Message = "Подпись недействительна." };
        }
    }

    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Построение и канонизация элементов подписи в документе.
    /// </summary>
    internal static class XmlSigning
    {
        public static XmlElement Ds(XmlNode parent, string name)
        {
            var doc = parent as XmlDocument ?? parent.OwnerDocument;
            var element = doc.CreateElement("ds", name, SignedXml.XmlDsigNamespaceUrl);
            if (!(parent is XmlDocument))
                parent.AppendChild(element);
            return element;
        }

        public static XmlElement Xades(XmlElement parent, string name)
        {
            return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement("xades", name, XadesSignedXml.XadesNamespaceUri));
        }

        public static XmlElement Child(XmlElement parent, string localName, string ns)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement element && element.LocalName == localName && element.NamespaceURI == ns)
                    return element;
            }
            return null;
        }

        /// <summary>
        /// Элемент xades:UnsignedSignatureProperties подписи; создаётся, если его нет.
        /// </summary>
        public static XmlElement UnsignedSignatureProperties(XmlElement signature)
        {
            XmlElement qp = null;
            foreach (XmlNode obj in signature.ChildNodes)
            {
                if (obj is XmlElement element && element.LocalName == "Object")
                    qp = qp ?? Child(element, "QualifyingProperties", XadesSignedXml.XadesNamespaceUri);
            }
            var up = Child(qp, "UnsignedProperties", XadesSignedXml.XadesNamespaceUri) ?? Xades(qp, "UnsignedProperties");
            return Child(up, "UnsignedSignatureProperties", XadesSignedXml.XadesNamespaceUri) ?? Xades(up, "UnsignedSignatureProperties");
        }

        public static void SetDigest(XmlElement reference, XmlNode target, DigestMethod digest)
        {
            Child(reference, "DigestValue", SignedXml.XmlDsigNamespaceUrl).InnerText = Convert.ToBase64String(digest.ComputeHash(Canonicalize((XmlElement)target)));
        }

        /// <summary>
        /// Каноническая форма (C14N) элемента вместе с объявлениями пространств имён, действующими в его месте документа.
        /// Для ds:SignedInfo (ownPrefixOnly) берутся, как при проверке в SignedXml Mono, только пространство имён
        /// по умолчанию и пространство префикса самого элемента.
        /// </summary>
        public static byte[] Canonicalize(XmlElement element, bool ownPrefixOnly = false)
        {
            var tmp = new XmlDocument { PreserveWhitespace = true };
            var copy = (XmlElement)tmp.AppendChild(tmp.ImportNode(element, true));
            for (var node = element.ParentNode as XmlElement; node != null; node = node.ParentNode as XmlElement)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    var inScope = ownPrefixOnly ? attribute.Name == "xmlns" || attribute.Name == "xmlns:" + element.Prefix : attribute.Prefix == "xmlns" || attribute.Name == "xmlns";
                    if (inScope && !copy.HasAttribute(attribute.Name))
                        copy.SetAttributeNode((XmlAttribute)tmp.ImportNode(attribute, true));
                }
            }
            var transform = new XmlDsigC14NTransform();
            transform.LoadInput(tmp);
            using (var output = (Stream)transform.GetOutput(typeof(Stream)))
            using (var ms = new MemoryStream())
            {
                output.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}

namespace FirmaXadesNet.Signature
{
    public class SignatureDocument
    {
        public SignatureDocument(XmlDocument document, XmlElement signature)
        {
            Document = document;
            XadesSignature = new XadesSignedXml(document);
            XadesSignature.LoadXml(signature);
        }

        public XmlDocument Document { get; }
        public XadesSignedXml XadesSignature { get; internal set; }
    }
}

namespace FirmaXadesNet.Signature.Parameters
{
    public enum SignaturePackaging
    {
        ENVELOPED
    }

    public class SignatureParameters
    {
        public SignatureMethod SignatureMethod { get; set; }
        public DateTime SigningDate { get; set; }
        public SignaturePackaging SignaturePackaging { get; set; }
        public string ElementIdToSign { get; set; }
        public Signer Signer { get; set; }
    }
}
