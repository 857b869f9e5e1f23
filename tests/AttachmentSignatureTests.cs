/*
 * Checks the signature count and signer list that GetDocSigCount and GetDocSigners give for
 * attachments of several formats, through HTTP calls to the shared host. Each test builds its own
 * signed file, adds it to a fresh container with Attach and queries it by name. The files are a
 * container signed by the program itself and saved as .xml, the help PDF signed with the LGPL
 * iTextSharp, and a .docx package with two XML signatures.
 */
extern alias LGPL;

using System;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.Pkcs;
using Xunit;
using static ZALREREN.Tests.Host;
using Pdf = LGPL::iTextSharp.text.pdf;

namespace ZALREREN.Tests
{
    /// <summary>
    /// Число подписей и подписанты вложений .xml, .pdf, .docx через frmMain по HTTP.
    /// </summary>
    [Collection("host")]
    public class AttachmentSignatureTests
    {
        /// <summary>
        /// The add must echo B(name), so a refused add fails here instead of in the later checks.
        /// </summary>
        private static string Attach(string name, byte[] data)
        {
            var c = NewContainer();
            Assert.Equal(B(name), Post("AddDocumentRaw", c, B(name), Convert.ToBase64String(data)));
            return c;
        }

        [Fact]
        public void SignedContainerAsXmlAttachment()
        {
            var signed = NewContainer();
            Post("SignDocument", signed, "2", File64("user.pfx"), B(Password), "");
            // The Base64-decoded content of the signed container becomes the .xml attachment.
            var c = Attach("signed.xml", Convert.FromBase64String(Post("GetContainerContent", signed)));
            Assert.Equal("1", Call("GetDocSigCount", c, B("signed.xml")));
            Assert.Equal("<root><signer>CN=ZALREREN Test user</signer></root>", Call("GetDocSigners", c, B("signed.xml")));
        }

        [Fact]
        public void SignedPdfAttachment()
        {
            var store = new Pkcs12StoreBuilder().Build();
            using (var pfx = File.OpenRead(Path.Combine(Pki, "user.pfx")))
                store.Load(pfx, Password.ToCharArray());
            string alias = null;
            // The last alias that holds a private key supplies the key and certificate used to
            // sign.
            foreach (var a in store.Aliases)
                if (store.IsKeyEntry(a)) alias = a;

            var output = new MemoryStream();
            var stamper = Pdf.PdfStamper.CreateSignature(new Pdf.PdfReader(File.ReadAllBytes("zalreren_help.pdf")), output, '\0');
            stamper.SignatureAppearance.SetCrypto(store.GetKey(alias).Key, new[] { store.GetCertificate(alias).Certificate }, null, Pdf.PdfSignatureAppearance.WincerSigned);
            stamper.SignatureAppearance.SetVisibleSignature(new LGPL::iTextSharp.text.Rectangle(100, 100, 200, 200), 1, "Signature1");
            // Closing the stamper finishes the signature and writes it into output, so it must
            // come before output.ToArray.
            stamper.Close();

            var c = Attach("signed.pdf", output.ToArray());
            Assert.Equal("1", Call("GetDocSigCount", c, B("signed.pdf")));
            Assert.Equal("<root><signer>CN=ZALREREN Test user</signer></root>", Call("GetDocSigners", c, B("signed.pdf")));
        }

        [Fact]
        public void SignedDocxAttachment()
        {
            var path = Path.Combine(Path.GetTempPath(), "signed-test.docx");
            File.Delete(path);
            using (var package = Package.Open(path, FileMode.Create))
            {
                var body = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative), "application/xml");
                using (var w = new StreamWriter(body.GetStream()))
                    w.Write("<document/>");
                // PackageDigitalSignatureManager starts from this package-level origin
                // relationship and finds signatures only through the origin part's own
                // relationships.
                var origin = package.CreatePart(new Uri("/_xmlsignatures/origin.sigs", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-origin");
                package.CreateRelationship(origin.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin");
                // Parts are written for user, then other, and that is the signer order expected
                // below.
                foreach (var who in new[] { "user", "other" })
                {
                    var part = package.CreatePart(new Uri("/_xmlsignatures/" + who + ".xml", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
                    origin.CreateRelationship(part.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature");
                    using (var s = part.GetStream())
                        XmlSignature(who).Save(s);
                }
            }
            // The file is read after the using block closes the package, so all parts and
            // relationships are in it.
            var c = Attach("signed.docx", File.ReadAllBytes(path));
            Assert.Equal("2", Call("GetDocSigCount", c, B("signed.docx")));
            Assert.Equal("<root><signer>CN=ZALREREN Test user</signer><signer>CN=ZALREREN Test other</signer></root>", Call("GetDocSigners", c, B("signed.docx")));
        }

        /// <summary>
        /// Builds an enveloping XML signature over a small Data object, made with the key in
        /// who.pfx. KeyInfoX509Data embeds the certificate as ds:X509Certificate, the element
        /// PackageDigitalSignatureManager reads for the signer before it looks for a certificate
        /// part.
        /// </summary>
        private static XmlDocument XmlSignature(string who)
        {
            var cert = new X509Certificate2(Path.Combine(Pki, who + ".pfx"), Password);
            var doc = new XmlDocument();
            var data = doc.CreateElement("Data");
            data.InnerText = "document.xml";
            var signed = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            signed.AddObject(new DataObject("idPackageObject", null, null, data));
            signed.AddReference(new Reference("#idPackageObject"));
            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signed.ComputeSignature();
            doc.AppendChild(doc.ImportNode(signed.GetXml(), true));
            return doc;
        }

        [Fact]
        public void OtherAttachmentHasNoSignatures()
        {
            var c = Attach("notes.txt", new byte[] { 1, 2, 3 });
            // An unsigned file gives count "0" and an empty string rather than an empty root
            // element.
            Assert.Equal("0", Call("GetDocSigCount", c, B("notes.txt")));
            Assert.Equal("", Call("GetDocSigners", c, B("notes.txt")));
        }
    }
}
