// Часть заменителя: классы Microsoft.Xades, которые читает программа.
// Подпись XAdES разбирается из элемента ds:Signature; проверку выполняет SignedXml.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Xades
{
    public class XadesSignedXml : SignedXml
    {
        public const string XadesNamespaceUri = "http://uri.etsi.org/01903/v1.3.2#";
        public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        private XmlElement signatureElement;

        public XadesSignedXml(XmlDocument document) : base(document)
        {
        }

        public XadesObject XadesObject { get; private set; }

        public UnsignedProperties UnsignedProperties => XadesObject.QualifyingProperties.UnsignedProperties;

        public new void LoadXml(XmlElement value)
        {
            base.LoadXml(value);
            signatureElement = value;
            XadesObject = new XadesObject();

            // This stub reads only SigningTime, counter-signatures and encapsulated signature time
            // stamps from QualifyingProperties. Other signed and unsigned properties, such as
            // SigningCertificate, never reach XadesObject, unlike Microsoft.Xades, whose
            // XadesSignedXml parses the full XAdES property tree.
            foreach (XmlNode obj in value.ChildNodes)
            {
                if (obj.LocalName != "Object" || obj.NamespaceURI != XmlDsigNamespaceUrl)
                    continue;
                var qp = Child(obj, "QualifyingProperties");
                if (qp == null)
                    continue;
                XadesObject.Id = ((XmlElement)obj).GetAttribute("Id");

                var time = Child(Child(Child(qp, "SignedProperties"), "SignedSignatureProperties"), "SigningTime");
                if (time != null)
                    XadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime =
                        XmlConvert.ToDateTime(time.InnerText, XmlDateTimeSerializationMode.Local);

                var usp = Child(Child(qp, "UnsignedProperties"), "UnsignedSignatureProperties");
                if (usp == null)
                    continue;
                var props = XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties;
                foreach (XmlNode item in usp.ChildNodes)
                {
                    if (item.LocalName == "CounterSignature")
                    {
                        foreach (XmlNode sig in item.ChildNodes)
                        {
                            if (sig.LocalName == "Signature" && sig.NamespaceURI == XmlDsigNamespaceUrl)
                            {
                                var counter = new XadesSignedXml(value.OwnerDocument);
                                counter.LoadXml((XmlElement)sig);
                                props.CounterSignatureCollection.Add(counter);
                            }
                        }
                    }
                    else if (item.LocalName == "SignatureTimeStamp")
                    {
                        var encapsulated = Child(item, "EncapsulatedTimeStamp");
                        if (encapsulated != null)
                            props.SignatureTimeStampCollection.Add(new TimeStamp { EncapsulatedTimeStamp = new EncapsulatedPKIData((XmlElement)encapsulated) });
                    }
                }
            }
        }

        internal static XmlElement Child(XmlNode parent, string localName)
        {
            if (parent == null)
                return null;
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement element && element.LocalName == localName)
                    return element;
            }
            return null;
        }

        public XmlElement GetSignatureElement()
        {
            return signatureElement;
        }

        public X509Certificate2 GetSigningCertificate()
        {
            foreach (var clause in KeyInfo)
            {
                if (clause is KeyInfoX509Data data && data.Certificates?.Count > 0)
                    return new X509Certificate2((X509Certificate)data.Certificates[0]);
            }
            return null;
        }

        /// <summary>
        /// Ссылка на подписанное содержимое (не на SignedProperties).
        /// </summary>
        public Reference GetContentReference()
        {
            foreach (Reference reference in SignedInfo.References)
            {
                if (reference.Type != SignedPropertiesType)
                    return reference;
            }
            return null;
        }
    }

    public class XadesObject
    {
        public string Id { get; set; } = "";
        public QualifyingProperties QualifyingProperties { get; } = new QualifyingProperties();
    }

    public class QualifyingProperties
    {
        public SignedProperties SignedProperties { get; } = new SignedProperties();
        public UnsignedProperties UnsignedProperties { get; } = new UnsignedProperties();
    }

    public class SignedProperties
    {
        public SignedSignatureProperties SignedSignatureProperties { get; } = new SignedSignatureProperties();
    }

    public class SignedSignatureProperties
    {
        public DateTime SigningTime { get; set; }
    }

    public class UnsignedProperties
    {
        public UnsignedSignatureProperties UnsignedSignatureProperties { get; } = new UnsignedSignatureProperties();
    }

    public class UnsignedSignatureProperties
    {
        public CounterSignatureCollection CounterSignatureCollection { get; } = new CounterSignatureCollection();
        public SignatureTimeStampCollection SignatureTimeStampCollection { get; } = new SignatureTimeStampCollection();
    }

    public class CounterSignatureCollection : List<XadesSignedXml>
    {
    }

    public class SignatureTimeStampCollection : List<TimeStamp>
    {
    }

    public class TimeStamp
    {
        public EncapsulatedPKIData EncapsulatedTimeStamp { get; set; }
    }

    public class EncapsulatedPKIData
    {
        private readonly XmlElement element;

        public EncapsulatedPKIData(XmlElement element)
        {
            this.element = element;
            PkiData = Convert.FromBase64String(element.InnerText);
        }

        public byte[] PkiData { get; }

        public XmlElement GetXml()
        {
            return element;
        }
    }
}
