/*
 * Tests drive the shared running program over HTTP through the Host helpers: each test makes a
 * fresh container, posts procedure calls with Base64 arguments and checks the decoded replies. The
 * "host" collection fixture starts the program, test PKI and TSA service only once, so every test
 * here shares that program. For dialog tests an answering task is started first, because the post
 * blocks until the program's windows are closed; WithDialog then waits for that task after the
 * reply arrives.
 */
using System;
using System.IO;
using Xunit;
using static ZALREREN.Tests.Host;

namespace ZALREREN.Tests
{
    /// <summary>
    /// Подписи XAdES, встречные подписи, штампы времени и сведения о подписях через frmMain по HTTP.
    /// </summary>
    [Collection("host")]
    public class SignatureTests
    {
        /// <summary>
        /// Kept for TsaUrl, the loopback port the fixture picked at startup.
        /// </summary>
        private readonly Host host;

        public SignatureTests(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// The hex thumbprint text of user.crt, Base64-encoded like every other argument, for the
        /// mode "3" calls.
        /// </summary>
        private static string Thumbprint => B(Cert("user.crt").Thumbprint);

        /// <summary>
        /// Новый контейнер с документом, подписанный пользователем (.pfx в запросе); возвращает имя и Id подписи.
        /// </summary>
        private static (string cnt, string sig) Signed(string tsa = "")
        {
            // The reply is used as-is as the container name in later calls.
            var c = NewContainer();
            Post("AddDocumentRaw", c, B("a.txt"), B("текст"));
            // sig is the raw Base64 reply, so it can be posted back as an argument; D(sig) gives
            // the Id text. An empty tsa still sends an empty final field.
            var sig = Post("SignDocument", c, "2", File64("user.pfx"), B(Password), tsa);
            Assert.StartsWith("Signature-", D(sig));
            return (c, sig);
        }

        [Fact]
        public void SignWithPfxDataIsValid()
        {
            var (c, sig) = Signed();
            Assert.Equal("Signed", Call("GetStatus", c));
            Assert.Equal("1", Call("GetSigCount", c));
            // sign_type '0' marks a direct signature; counter-signatures report '1'.
            Assert.Equal("<root><signature id='" + D(sig) + "' sign_type='0' validation='Valid'/></root>", Call("Validate", c));
            // Signed without a TSA, so there is no stamp information.
            Assert.Equal("", Call("GetStampInfo", c, sig));
        }

        [Fact]
        public void SignWithTsaAddsAStamp()
        {
            var (c, sig) = Signed(B(host.TsaUrl));
            var stamp = Call("GetStampInfo", c, sig);
            Assert.Contains("<TSA issuer_name='O=ZALREREN, CN=ZALREREN Test TSA'", stamp);
            Assert.Matches("data_hash='[0-9A-F]{64}'", stamp);
            Assert.Equal(DateTime.Now.Date, DateTime.Parse(Call("GetStampDate", c, sig)).Date);
            Assert.Equal("Valid", Call("ValidateSignature", c, sig));
        }

        [Fact]
        public void SignFromStoreWithTsa()
        {
            var c = NewContainer();
            // Mode "0" takes the store description XML instead of a .pfx.
            var sig = Post("SignDocument", c, "0", B(Store), B(host.TsaUrl));
            Assert.Equal("Valid", Call("ValidateSignature", c, sig));
            Assert.Contains("timestamp='MI", Call("GetSigList", c));
        }

        [Fact]
        public void SignWithPfxFileAndPasswordDialogs()
        {
            var c = NewContainer();
            // Started before the post, which blocks until the file and password windows are
            // answered.
            var answer = AnswerPfx("user.pfx");
            // Mode "1" sends no key material, so the program asks for a .pfx file and then its
            // password.
            var sig = WithDialog(answer, () => Post("SignDocument", c, "1"));
            Assert.Equal("Valid", Call("ValidateSignature", c, sig));
        }

        [Fact]
        public void SignByThumbprintTwiceKeepsBothValid()
        {
            var c = NewContainer();
            // Both signatures use the same certificate; only the second asks for a stamp.
            var first = Post("SignDocument", c, "3", Thumbprint, "");
            var second = Post("SignDocument", c, "3", Thumbprint, B(host.TsaUrl));
            Assert.Equal("<root><signature id='" + D(first) + "' sign_type='0' validation='Valid'/><signature id='" + D(second) + "' sign_type='0' validation='Valid'/></root>", Call("Validate", c));
        }

        [Fact]
        public void ChangedContentMakesTheSignatureInvalid()
        {
            var (c, sig) = Signed();
            // Changing document info after signing must make the existing signature fail.
            Call("SetDocInfoParameter", c, B("number"), B("изменено"));
            Assert.Equal("Invalid", Call("ValidateSignature", c, sig));
            Assert.Contains("validation='Invalid'", Call("Validate", c));
        }

        [Fact]
        public void SigningIsRefusedForBadCertificates()
        {
            var c = NewContainer();
            // The self-signed .pfx fails the chain check; a wrong password only has to give some
            // error.
            Assert.Equal("Ошибка.Сертификат или цепочка доверенных сертификатов содержат ошибки.", Call("SignDocument", c, "2", File64("self.pfx"), B(Password), ""));
            Assert.StartsWith("Ошибка.", Call("SignDocument", c, "2", File64("user.pfx"), B("wrong"), ""));
            // Neither refused attempt may leave a signature behind.
            Assert.Equal("0", Call("GetSigCount", c));
        }

        [Fact]
        public void CounterSignWithPfxData()
        {
            var (c, sig) = Signed();
            // With .pfx data the reply is the Id of the signature that was countersigned, not the
            // new one.
            Assert.Equal(sig, Post("SignSignature", c, sig, "2", File64("other.pfx"), B(Password), ""));
            var list = Call("Validate", c);
            Assert.Contains("sign_type='1' validation='Valid'", list);
            Assert.DoesNotContain("Invalid", list);
            // child_id links the counter-signature to the signature it covers.
            Assert.Contains("child_id='" + D(sig) + "'", Call("GetSigList", c));
            Assert.Contains("subject='CN=ZALREREN Test other'/></counter_signatures>", Call("SignatureInfo", c, sig));
            Assert.Equal("Ошибка.Визируемая подпись не найдена.", Call("SignSignature", c, B("Signature-none"), "2", File64("other.pfx"), B(Password), ""));
        }

        [Fact]
        public void CounterSignByThumbprintWithTsa()
        {
            var (c, sig) = Signed();
            // Unlike the .pfx case, here the reply differs from sig and is used as the
            // counter-signature's Id.
            var counter = Post("SignSignature", c, sig, "3", Thumbprint, B(host.TsaUrl));
            Assert.NotEqual(sig, counter);
            Assert.Equal("Valid", Call("ValidateSignature", c, counter));
            Assert.Contains("ZALREREN Test TSA", Call("GetStampInfo", c, counter));
            Assert.Equal("2", Call("GetSigCount", c));
        }

        [Fact]
        public void CounterSignFromStore()
        {
            var (c, sig) = Signed();
            Assert.Equal(sig, Post("SignSignature", c, sig, "0", B(Store)));
            Assert.DoesNotContain("Invalid", Call("Validate", c));
            Assert.Equal("2", Call("GetSigCount", c));
        }

        [Fact]
        public void CounterSignWithPfxFileDialog()
        {
            var (c, sig) = Signed();
            var answer = AnswerPfx("other.pfx");
            Assert.Equal(sig, WithDialog(answer, () => Post("SignSignature", c, sig, "1")));
            Assert.Contains("CN=ZALREREN Test other", Call("SignatureInfo", c, sig));
        }

        [Fact]
        public void RemoveCounterSignatureThenSignature()
        {
            var (c, sig) = Signed();
            Post("SignSignature", c, sig, "2", File64("other.pfx"), B(Password), "");
            // Splitting on "<signature id='" puts the text after the second listed signature at
            // index 2; cutting at the next quote gives its Id. This relies on the
            // counter-signature being listed second, and the Id is re-encoded to post it back.
            var counter = B(Call("GetSigList", c).Split(new[] { "<signature id='" }, StringSplitOptions.None)[2].Split('\'')[0]);
            // A signature can be removed only with its own certificate, so other.pfx is refused
            // for the user's signature.
            Assert.Equal("Ошибка.Выбран неверный сертификат.", Call("RemoveSignature", c, sig, "2", File64("other.pfx"), B(Password)));
            Assert.Equal("OK", Call("RemoveSignature", c, counter, "2", File64("other.pfx"), B(Password)));
            Assert.Equal("1", Call("GetSigCount", c));
            Assert.Equal("Valid", Call("ValidateSignature", c, sig));
            // Once both signatures are gone the container drops back from Signed to Filled.
            Assert.Equal("OK", Call("RemoveSignature", c, sig, "0", B(Store)));
            Assert.Equal("0", Call("GetSigCount", c));
            Assert.Equal("Filled", Call("GetStatus", c));
        }

        [Fact]
        public void RemoveSignatureWithPfxFileDialog()
        {
            var (c, sig) = Signed();
            var answer = AnswerPfx("user.pfx");
            Assert.Equal("OK", WithDialog(answer, () => Call("RemoveSignature", c, sig, "1")));
            Assert.Equal("0", Call("GetSigCount", c));
        }

        [Fact]
        public void SignatureAndCertificateReports()
        {
            var (c, sig) = Signed();
            // Here the mode comes first and the container second; the reply is exactly the bytes
            // of user.crt.
            Assert.Equal(File64("user.crt"), Call("GetCertificate", "2", c, sig));
            Assert.Contains("<thumbprint>" + Cert("user.crt").Thumbprint + "</thumbprint>", Call("CertificateInfo2", c, sig));
            Assert.Contains("<hash_algo>http://www.w3.org/2001/04/xmlenc#sha256</hash_algo>", Call("SignatureInfo", c, sig));
            Assert.Contains("sig_algo='http://www.w3.org/2001/04/xmldsig-more#rsa-sha256'", Call("GetSigList", c));
            Assert.Equal("Valid", Call("CertVerify", c, sig));
        }

        [Fact]
        public void EncryptedSignedContainerStillValidatesAfterDecryption()
        {
            var (c, sig) = Signed(B(host.TsaUrl));
            // While encrypted the container refuses validation; decrypting with the user's .pfx
            // restores the Signed status and a valid signature.
            Assert.Equal("OK", Call("EncryptContainer", c, "0", B(Store)));
            Assert.Equal("Ошибка.Текущий статус документа не позволяет выполнить операцию.", Call("Validate", c));
            Assert.Equal("OK", Call("DecryptContainer", c, File64("user.pfx"), B(Password)));
            Assert.Equal("Signed", Call("GetStatus", c));
            Assert.Equal("Valid", Call("ValidateSignature", c, sig));
        }

        [Fact]
        public void AddDocumentToSignedContainerAsksFirst()
        {
            var (c, sig) = Signed();
            // Escape on the confirmation cancels, so the reply is empty and no document is added.
            Assert.Equal("", WithDialog(Answer("Подтверждение операции", null, "key Escape"), () => Post("AddDocument", c)));
            var path = Path.Combine(Path.GetTempPath(), "after-sign.txt");
            File.WriteAllText(path, "x");
            // ContinueWith answers the file window only after the confirmation, and the inner Wait
            // keeps the chained task open until both are answered.
            var answer = Answer("Подтверждение операции", null, "key Return").ContinueWith(t => AnswerFile("Добавить документ", path).Wait());
            Assert.Equal("after-sign.txt", D(WithDialog(answer, () => Post("AddDocument", c))));
            // The signed a.txt plus the newly added file.
            Assert.Equal("2", Call("GetDocCount", c));
        }
    }
}
