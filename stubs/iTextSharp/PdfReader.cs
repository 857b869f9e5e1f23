// Заменитель библиотеки iTextSharp (не предоставляется ни одним реестром пакетов здесь).
// Содержит только члены, которые вызывает программа (ZalreRen.GetDocSigCount, ZalreRen.GetDocSigners),
// и передаёт каждый вызов пакету iTextSharp.LGPLv2.Core, подключённому под псевдонимом LGPL.
extern alias LGPL;

using System;
using System.Collections.Generic;
using Lgpl = LGPL::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    /// <summary>
    /// Чтение PDF-файла.
    /// </summary>
    public class PdfReader
    {
        private readonly Lgpl.PdfReader reader;

        public PdfReader(string filename)
        {
            reader = new Lgpl.PdfReader(filename);
            AcroFields = new AcroFields(reader.AcroFields);
        }

        public AcroFields AcroFields { get; }

        public void Close()
        {
            reader.Close();
        }
    }

    /// <summary>
    /// Поля формы PDF-файла, в том числе поля подписей.
    /// </summary>
    public class AcroFields
    {
        private readonly Lgpl.AcroFields fields;

        internal AcroFields(Lgpl.AcroFields fields)
        {
            this.fields = fields;
        }

        public int TotalRevisions => fields.TotalRevisions;

        /// <summary>
        /// Имена полей подписей; возвращает List, который вызывающий сортирует методом Sort.
        /// </summary>
        public List<string> GetSignatureNames()
        {
            return new List<string>(fields.GetSignatureNames());
        }

        public PdfPkcs7 VerifySignature(string name)
        {
            return new PdfPkcs7(fields.VerifySignature(name));
        }
    }

    /// <summary>
    /// Подпись PKCS#7 из PDF-файла.
    /// </summary>
    public class PdfPkcs7
    {
        private readonly Lgpl.PdfPkcs7 pkcs7;

        internal PdfPkcs7(Lgpl.PdfPkcs7 pkcs7)
        {
            this.pkcs7 = pkcs7;
        }

        public Org.BouncyCastle.X509.X509Certificate SigningCertificate => pkcs7.SigningCertificate;
    }
}
