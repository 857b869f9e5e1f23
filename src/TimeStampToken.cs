/*
 * Parses an RFC 3161 time-stamp token from CMS-encoded bytes with BouncyCastle and keeps its
 * serial number, generation time, message-imprint digest and the TSA certificate. The constructor
 * does all parsing at once, so a malformed token, or one whose certificate set has no certificate
 * matching the signer identifier, fails construction instead of giving a partial object.
 * TsaInformation wraps that certificate and derives its issuer name and serial-number bytes on
 * every access.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;

namespace ZALREREN
{
    /// <summary>
    /// Штамп времени RFC 3161 (токен TSA), прочитанный из закодированных данных.
    /// </summary>
    public class TimeStampToken
    {
        public TimeStampToken(byte[] data)
        {
            var token = new Org.BouncyCastle.Tsp.TimeStampToken(new CmsSignedData(data));
            // Unsigned big-endian bytes with no sign byte: serial 128 gives the single byte 0x80,
            // not 0x00 0x80.
            SerialNumber = token.TimeStampInfo.SerialNumber.ToByteArrayUnsigned();
            Time = token.TimeStampInfo.GenTime;
            HashedMessage = token.TimeStampInfo.GetMessageImprintDigest();

            foreach (var cert in token.GetCertificates().EnumerateMatches(token.SignerID))
            {
                TsaInformation = new TsaInformation(new X509Certificate2(cert.GetEncoded()));
                break;
            }
            if (TsaInformation == null)
                throw new Exception("Штамп времени не содержит сертификат TSA.");
        }

        public byte[] SerialNumber { get; }
        public DateTime Time { get; }
        public byte[] HashedMessage { get; }
        public TsaInformation TsaInformation { get; }
    }

    /// <summary>
    /// Сведения о службе штампов времени из её сертификата.
    /// </summary>
    public class TsaInformation
    {
        public TsaInformation(X509Certificate2 cert)
        {
            TsaCert = cert;
        }

        public X509Certificate2 TsaCert { get; }
        public X500DistinguishedName TsaCertIssuerName => TsaCert.IssuerName;
        public byte[] TsaCertSerialNumber => Org.BouncyCastle.Utilities.Encoders.Hex.Decode(TsaCert.SerialNumber);
    }
}
