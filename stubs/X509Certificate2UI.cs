// Заменитель диалогов сертификатов Windows (System.Security.Cryptography.X509Certificates.X509Certificate2UI),
// которые в Mono бросают NotImplementedException. Окна выбора нет:
// SingleSelection — первый сертификат коллекции, MultiSelection — все, пустая коллекция — пустой результат.
// DisplayCertificate печатает текст сертификата в стандартный вывод.
namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var result = new X509Certificate2Collection();
            if (certificates == null || certificates.Count == 0)
                return result;
            if (selectionFlag == X509SelectionFlag.MultiSelection)
                result.AddRange(certificates);
            else
                result.Add(certificates[0]);
            return result;
        }

        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            Console.WriteLine(certificate.ToString(true));
        }
    }
}
