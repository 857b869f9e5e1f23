using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ZALREREN
{
    public static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Startup();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }

        /// <summary>
        /// Настройка при запуске: Mono не знает имени алгоритма AES-256 из XML Encryption, без него не работает расшифрование.
        /// </summary>
        public static void Startup()
        {
            CryptoConfig.AddAlgorithm(typeof(RijndaelManaged), "http://www.w3.org/2001/04/xmlenc#aes256-cbc");
        }
    }
}
