using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using ZALREREN;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ZALREREN.Tests.TrayLast", "ZALREREN.Tests")]

namespace ZALREREN.Tests
{
    /// <summary>
    /// Настоящая программа: тестовая PKI, служба TSA на свободном порту и frmMain на http://localhost:57336/.
    /// </summary>
    public sealed class Host
    {
        public const string Password = "Secret1";
        public const string Url = "http://localhost:57336/";
        public const string Store = "<root><StoreLocation>CurrentUser</StoreLocation><StoreName>My</StoreName><Flag>0</Flag><Multy>0</Multy></root>";
        public static readonly string Pki = Path.Combine(Path.GetTempPath(), "zalreren-pki");
        private static readonly object sync = new object();
        private static string tsaUrl;
        private static frmMain form;

        public string TsaUrl => tsaUrl;
        public frmMain Form => form;

        /// <summary>
        /// Одна программа на все наборы тестов: создаётся при первом наборе.
        /// </summary>
        public Host()
        {
            lock (sync)
            {
                if (form != null)
                    return;
                Program.Startup();
                Run("bash", "pki.sh \"" + Pki + "\" " + Password);
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                tsaUrl = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                TsaServer.Program.Start(tsaUrl);
                Start();
            }
        }

        /// <summary>
        /// Запускает frmMain так же, как Program.Main, и ждёт его загрузки (служба уже слушает).
        /// </summary>
        private static void Start()
        {
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                form = new frmMain();
                form.Load += (s, e) => ready.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ready.Wait(60000));
        }

        public static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + ": " + p.StandardError.ReadToEnd());
                return output;
            }
        }

        public static string B(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        public static string D(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));
        public static string File64(string name) => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Pki, name)));
        public static X509Certificate2 Cert(string name) => new X509Certificate2(Path.Combine(Pki, name));

        /// <summary>
        /// POST proc=NAME&amp;a=...&amp;b=... и ответ как есть.
        /// </summary>
        public static string Post(string proc, params string[] values)
        {
            var body = new StringBuilder("proc=" + proc);
            for (var i = 0; i < values.Length; i++)
                body.Append("&" + (char)('a' + i) + "=" + values[i]);
            return Send(body.ToString());
        }

        /// <summary>
        /// Запрос к программе без повторного использования соединения (body == null — GET), со страницы origin.
        /// </summary>
        public static string Send(string body, string origin = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.KeepAlive = false;
            if (origin != null)
                request.Headers["Origin"] = origin;
            if (body != null)
            {
                request.Method = "POST";
                var data = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Ответ, раскодированный из Base64.
        /// </summary>
        public static string Call(string proc, params string[] values) => D(Post(proc, values));

        public static string NewContainer() => Post("CreateContainer");

        /// <summary>
        /// Отвечает на окно с заголовком title на дисплее Xvfb: набирает текст и выполняет команды xdotool (%w — окно).
        /// </summary>
        public static Task Answer(string title, string text, params string[] keys)
        {
            return Task.Run(() =>
            {
                var window = WaitWindow(title);
                Thread.Sleep(700);
                Run("xdotool", "windowfocus " + window);
                if (text != null)
                    Run("xdotool", "type --delay 10 \"" + text + "\"");
                foreach (var key in keys)
                    Run("xdotool", key.Replace("%w", window));
            });
        }

        /// <summary>
        /// Ждёт видимое окно с заголовком title (xdotool не сравнивает кириллицу в --name, поэтому сравнение здесь).
        /// </summary>
        private static string WaitWindow(string title)
        {
            for (var i = 0; i < 100; i++)
            {
                var list = Run("bash", "-c \"xdotool search --onlyvisible --name . | while read w; do echo $w $(xdotool getwindowname $w); done\"");
                foreach (var line in list.Split('\n'))
                {
                    if (line.EndsWith(" " + title))
                        return line.Split(' ')[0];
                }
                Thread.Sleep(300);
            }
            throw new TimeoutException(title);
        }

        public static Task AnswerFile(string title, string path) => Answer(title, path, "key Return");

        /// <summary>
        /// Выбор файла .pfx из тестовой PKI и ввод пароля к нему.
        /// </summary>
        public static Task AnswerPfx(string file) =>
            AnswerFile("Выбрать файл сертификата", Path.Combine(Pki, file)).ContinueWith(t => Answer("Пароль", Password, "key Return").Wait());

        /// <summary>
        /// Ждёт ответа программы на вызов, пока на окна отвечает answer.
        /// </summary>
        public static string WithDialog(Task answer, Func<string> call)
        {
            var result = call();
            Assert.True(answer.Wait(30000));
            return result;
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }

    /// <summary>
    /// Набор с выходом из программы: идёт последним.
    /// </summary>
    [CollectionDefinition("tray")]
    public class TrayCollection : ICollectionFixture<Host>
    {
    }

    public class TrayLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName == "tray");
    }
}
