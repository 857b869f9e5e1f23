// Заменитель службы штампов времени (TSA), которой здесь нет.
// Отвечает на запросы RFC 3161 (application/timestamp-query) штампом над присланным хешем,
// подписанным собственным сертификатом TSA, который сервер создаёт при запуске.
// Запуск: mono TsaServer.exe http://localhost:PORT/
using System;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TsaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://localhost:3180/";
            Start(url);
            Console.WriteLine("TSA: " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Запускает службу на адресе url и возвращает её слушатель.
        /// </summary>
        public static HttpListener Start(string url)
        {
            var random = new SecureRandom();
            var keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(random, 2048));
            var keys = keyGen.GenerateKeyPair();

            var name = new X509Name("CN=ZALREREN Test TSA, O=ZALREREN");
            var certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(keys.Public);
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            var cert = certGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            var generator = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, "1.2.3.4.1");
            generator.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            var responder = new TimeStampResponseGenerator(generator, TspAlgorithms.Allowed);

            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var serial = 0L;
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    try
                    {
                        using (var ms = new MemoryStream())
                        {
                            context.Request.InputStream.CopyTo(ms);
                            var request = new TimeStampRequest(ms.ToArray());
                            var answer = responder.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
                            context.Response.ContentType = "application/timestamp-reply";
                            context.Response.OutputStream.Write(answer, 0, answer.Length);
                        }
                    }
                    catch (Exception er)
                    {
                        context.Response.StatusCode = 400;
                        Console.Error.WriteLine(er.Message);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
