/*
 * Runs a hidden tray form that hosts a local HTTP service and turns each POST body into a call on
 * the static ZalreRen methods. frmMain_Load ends older copies of the process, starts an
 * HttpListener on one fixed local prefix and starts a thread that keeps accepting connections.
 * ListenerCallback refuses requests whose Origin header is not in the configured list, answers GET
 * with a status text and passes POST bodies to ProcessRequest. ProcessRequest reads the operation
 * name and its arguments by position from an "a=b&c=d" body. When an operation needs the user,
 * backgroundWorker_DoWork shows a dialog on the UI thread through Invoke and leaves the answer in
 * the thread-static openFile or dialogResult, which the caller reads right after the call.
 */
using System;
using System.Configuration;
using System.Security;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Deployment.Application;

namespace ZALREREN
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Created and started in StartServer, polled by AcceptRequest on listenThread, and stopped
        /// in StopServer when the form closes.
        /// </summary>
        HttpListener listener;
        /// <summary>
        /// Runs startlistener, an endless accept loop; StopServer ends it with Abort before it
        /// stops the listener.
        /// </summary>
        Thread listenThread;
        // Ответ окна у каждого запроса свой: запросы выполняются в разных потоках
        [ThreadStatic]
        static string openFile = "";
        /// <summary>
        /// The initializers of these [ThreadStatic] fields run only on the thread that initializes
        /// the type, so on request threads openFile starts as null. Every read in ProcessRequest
        /// comes after a backgroundWorker_DoWork call, which first resets both fields on the
        /// current thread.
        /// </summary>
        [ThreadStatic]
        static bool dialogResult = false;
        // Адреса (Origin) веб-страниц организации, которым разрешено обращаться к сервису (ZALREREN.exe.config)
        static readonly string[] allowedOrigins = (ConfigurationManager.AppSettings["AllowedOrigins"] ?? "").Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        /// <summary>
        /// Instance field shared by all request threads, unlike openFile. It stays null until the
        /// first SaveDocument call in which the user picks a folder, and later SaveDocument calls
        /// open the folder dialog there. A canceled dialog leaves the stored value as it was.
        /// </summary>
        string saveDocPath;

        /// <summary>
        /// These delegates match the signature of ShowDialog, so Control.Invoke can run a dialog's
        /// ShowDialog on the form's UI thread and return its DialogResult to the request thread.
        /// Each dialog branch of backgroundWorker_DoWork wraps its ShowDialog this way. The
        /// InnerDialog, MessageDialog and AnswerDialog branches reuse ShowOpenFileDialogInvoker for
        /// their own forms.
        /// </summary>
        private delegate DialogResult ShowFolderBrowserDialogInvoker();
        private delegate DialogResult ShowOpenFileDialogInvoker();
        private delegate DialogResult ShowSaveFileDialogInvoker();

        public frmMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The designer starts the form minimized and frmMain_Load sets Minimized again, so the
        /// form stays hidden and only the tray icon shows. The same thing happens if anything else
        /// minimizes the form.
        /// </summary>
        private void frmMain_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
                notifyIcon.Visible = true;
            }

        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Every other process named ZALREREN is killed before StartServer runs. The newest
        /// instance therefore is the only one left to register the listener prefix, and an older
        /// copy cannot keep it bound.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            foreach (Process p in Process.GetProcessesByName("ZALREREN"))
            {
                // The process list includes the current process, so it is filtered out by Id and
                // this instance does not kill itself.
                if (p.Id != Process.GetCurrentProcess().Id)
                {
                    p.Kill();
                }
            }
            Visible = false;
            // The listener gets exactly one prefix. The port in it is the same one that
            // menuAbout_Click shows to the user, so the two values must be changed together.
            string[] prefixes = new string[1];
            prefixes[0] = "http://localhost:57336/";
            WindowState = FormWindowState.Minimized;
            StartServer(prefixes);
            // Runs after the server has started. Its errors are swallowed inside SetStartupIcon,
            // so a failure there cannot stop the service from loading.
            SetStartupIcon();
        }
        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // StopServer shows a balloon and sleeps before stopping, so the icon must still be
            // visible at that point. Hiding the icon before disposing it removes it from the
            // notification area right away.
            StopServer();
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }

        /// <summary>
        /// If HttpListener is unsupported or no prefixes were given, the error is shown and the
        /// form is disposed. Otherwise the prefixes are added, anonymous authentication is set so
        /// no credentials are requested from callers, and the listener is started. Only after Start
        /// succeeds is the accept thread created. Any exception from the listener setup is reported
        /// in a message box and also disposes the form.
        /// </summary>
        private void StartServer(string[] prefixes)
        {
            if (!HttpListener.IsSupported)
            {
                MessageBox.Show("Windows XP SP2 or Server 2003 is required to use the HttpListener class.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Dispose();
            }
            // URI prefixes are required,
            // for example "http://contoso.com:8080/index/".
            if (prefixes == null || prefixes.Length == 0)
            {
                MessageBox.Show("No prefixes.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Dispose();
            }
            // Create a listener.
            try
            {
                listener = new HttpListener();
                // Add the prefixes.
                foreach (string s in prefixes)
                {
                    listener.Prefixes.Add(s);
                }
                listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;

                listener.Start();
                notifyIcon.BalloonTipText = "сервис запущен.";
                notifyIcon.ShowBalloonTip(100);
                listenThread = new Thread(this.startlistener);
                // SetApartmentState only has effect before Thread.Start; calling it on a started
                // thread throws. That is why it comes between creating the thread and starting it.
                listenThread.SetApartmentState(ApartmentState.STA);
                listenThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n" + ex.Source, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Dispose();
            }

        }

        /// <summary>
        /// Called only from frmMain_FormClosed. It shows the stop balloon and then blocks the UI
        /// thread for one second. It aborts the accept loop before stopping the listener, so the
        /// loop does not go on calling BeginGetContext on a stopped listener.
        /// </summary>
        private void StopServer()
        {
            notifyIcon.BalloonTipText = "сервис остановлен.";
            notifyIcon.ShowBalloonTip(100);
            Thread.Sleep(1000);
            listenThread.Abort();
            listener.Stop();
        }

        /// <summary>
        /// The object parameter lets the method fit ParameterizedThreadStart; Thread.Start()
        /// without an argument passes null and the value is never used. The loop has no exit
        /// condition and ends only when StopServer aborts the thread.
        /// </summary>
        void startlistener(object s)
        {
            while (true)
            {
                AcceptRequest();
            }
        }

        /// <summary>
        /// Keeps exactly one BeginGetContext pending at a time. WaitOne blocks this thread until a
        /// client context is available, and then startlistener loops to register the next one. The
        /// request itself is handled in ListenerCallback, which receives the listener through
        /// AsyncState.
        /// </summary>
        private void AcceptRequest()
        {
            IAsyncResult result = listener.BeginGetContext(new AsyncCallback(ListenerCallback), listener);
            result.AsyncWaitHandle.WaitOne();
        }

        /// <summary>
        /// Handles one HTTP exchange. The Origin check comes first, then either the POST dispatch
        /// or a plain status text, and then the response is written with CORS headers and closed.
        /// Failures inside ProcessRequest are logged and become a fixed error string. Failures
        /// while writing are logged. Anything else, including an exception from EndGetContext, is
        /// swallowed by the outer catch without logging.
        /// </summary>
        private void ListenerCallback(IAsyncResult result)
        {
            try
            {
                HttpListener listener = (HttpListener)result.AsyncState;

                HttpListenerContext context = listener.EndGetContext(result);

                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                var output = response.OutputStream;
                string responseString = "";
                // A request without an Origin header passes this check. Array.IndexOf compares
                // with ordinal string equality, so an Origin that differs from a configured entry
                // only in letter case gets 403. If AllowedOrigins is absent from the config, the
                // list is empty and every request carrying an Origin is refused.
                var origin = request.Headers["Origin"];
                if (origin != null && Array.IndexOf(allowedOrigins, origin) < 0)
                {
                    // Страница чужого сайта: запрос не выполняется
                    response.StatusCode = 403;
                }
                else if (request.HttpMethod == "POST")
                {
                    // Any exception from ProcessRequest, such as an index error from a missing
                    // argument, is logged in full. The caller only gets a generic error text. The
                    // content type is text/xml in both outcomes.
                    try
                    {
                        responseString = ProcessRequest(request);
                        response.ContentType = "text/xml; charset=UTF-8";
                    }
                    catch (Exception er)
                    {
                        LogWriter("Error in PointProcessRequest: \r\n" + er.ToString());
                        responseString = "ERROR: Ошибка выполнения операции.";
                        response.ContentType = "text/xml; charset=UTF-8";
                    }
                }
                else
                {
                    // Every method other than POST lands here, including a CORS preflight OPTIONS
                    // request. Such a request gets status 200 and the Access-Control headers added
                    // below, which lets a browser go on to send the POST.
                    responseString = "ZALREREN is working.";
                    response.ContentType = "text/html; charset=UTF-8";
                }

                try
                {
                    // Keep-alive is off, so each connection carries a single request. The wildcard
                    // CORS headers are added to every reply, including the 403 reply. The
                    // browser-side restriction therefore comes only from the Origin check above.
                    response.KeepAlive = false;
                    context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                    context.Response.AddHeader("Access-Control-Allow-Headers", "*");
                    context.Response.AddHeader("Access-Control-Allow-Methods", "POST, GET");
                    byte[] Bytes = Encoding.UTF8.GetBytes(responseString);
                    // HttpListenerResponse needs ContentLength64 before anything is written to the
                    // output stream. The length is the UTF-8 byte count, not the character count,
                    // so Cyrillic text counts two bytes per letter.
                    response.ContentLength64 = Bytes.Length;
                    using (var writer = output)
                    {
                        writer.Write(Bytes, 0, Bytes.Length);
                    }
                }
                catch (Exception er)
                {
                    LogWriter("Error in PointProcessRequest CLOSING OUTPUT STREAM: \r\n" + er.ToString());
                }
                finally
                {
                    // The finally block runs after both success and a logged write failure, so
                    // response.Close always ends the exchange. If one of these calls throws, the
                    // exception goes to the outer catch and is swallowed.
                    output.Flush();
                    output.Close();
                    response.Close();
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Returns an empty string when the request has no body. Otherwise it reads the whole body
        /// as text and, if the text contains "proc" anywhere, dispatches on the value of the first
        /// '&amp;' segment. For example, the body "proc=GetStatus&amp;cn=QUJD==" gives the name
        /// "GetStatus" and the argument "QUJD==". Parameter names are ignored and arguments are
        /// taken purely by position, with no URL decoding. A missing position throws an index
        /// exception, which the caller turns into its error reply.
        /// </summary>
        private string ProcessRequest(HttpListenerRequest request)
        {
            string returnStr = "";

            if (!request.HasEntityBody)
            {
                return returnStr;
            }

            using (Stream body = request.InputStream)
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(body))
                {
                    string inputMessage = reader.ReadToEnd();
                    if (inputMessage.Contains("proc"))
                    {
                        // Only the text between the first and second '=' of the first segment is
                        // used, whatever that segment's key is. A first segment without '=' throws
                        // here. An unknown name reaches the default case and leaves the reply
                        // empty.
                        switch (inputMessage.Split('&')[0].Split('=')[1])
                        {
                            // The case arms below mostly share one idiom. Split the body on '&',
                            // take segment N, and drop its key plus one character. Because
                            // Substring starts after the first '=', later '=' characters survive.
                            // For example, "cn=QUJD==" has key "cn", and removing 2+1 characters
                            // leaves "QUJD==", with the base64 padding intact.
                            case "CreateContainer":
                                returnStr = ZalreRen.CreateContainer();
                                break;
                            case "GetContainers":
                                returnStr = ZalreRen.GetContainers();
                                break;
                            case "LoadContainer":
                                // Dialog options take the same route as a client "ShowDialog"
                                // request: they are serialized to XML and base64, and
                                // backgroundWorker_DoWork decodes them again. If the user cancels,
                                // openFile is empty and the reply stays empty.
                                string dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("OpenFileDialog", "Загрузить контейнер", "Файлы xml (*.xml)|*.xml|Все файлы (*.*)|*.*", 0, "C:\\", false, true, true, true, "", "", false)));
                                backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                string tmpFile = openFile;
                                if (!string.IsNullOrEmpty(tmpFile))
                                {
                                    returnStr = ZalreRen.LoadContainer(tmpFile);
                                }
                                break;
                            case "UploadContainer":
                                // A body with only "proc" and one argument passes null as the
                                // second argument. Any third segment is passed through as it is.
                                if (inputMessage.Split('&').Length < 3)
                                {
                                    returnStr = ZalreRen.UploadContainer(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), null);
                                }
                                else
                                {
                                    returnStr = ZalreRen.UploadContainer(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                }
                                break;
                            case "GetStatus":
                                returnStr = ZalreRen.GetStatus(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "DeleteContainer":
                                returnStr = ZalreRen.DeleteContainer(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "GetContainerContent":
                                returnStr = ZalreRen.GetContainerContent(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "SetDocumentInfo":
                                returnStr = ZalreRen.SetDocumentInfo(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "SetDocInfoParameter":
                                returnStr = ZalreRen.SetDocInfoParameter(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1));
                                break;
                            case "GetDocumentInfo":
                                returnStr = ZalreRen.GetDocumentInfo(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "GetDocInfoParameterValue":
                                returnStr = ZalreRen.GetDocInfoParameterValue(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "SetDocInfoLogo":
                                returnStr = ZalreRen.SetDocInfoLogo(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "AddSigner":
                                returnStr = ZalreRen.AddSigner(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1));
                                break;
                            case "RemoveSigners":
                                returnStr = ZalreRen.RemoveSigners(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "RemoveSigner":
                                // The index argument goes through Int32.Parse. Non-numeric text
                                // throws FormatException, which ListenerCallback logs and replaces
                                // with its error reply.
                                returnStr = ZalreRen.RemoveSigner(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), Int32.Parse(inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1)));
                                break;
                            case "GetSigners":
                                returnStr = ZalreRen.GetSigners(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "AddRawData":
                                returnStr = ZalreRen.AddRawData(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "GetRawData":
                                returnStr = ZalreRen.GetRawData(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "RemoveRawData":
                                returnStr = ZalreRen.RemoveRawData(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "AddRecipient":
                                // Takes five positional arguments from segments 1 to 5. A body
                                // with fewer segments fails at the first missing index.
                                returnStr = ZalreRen.AddRecipient(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1), inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1), inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1));
                                break;
                            case "RemoveRecipient":
                                returnStr = ZalreRen.RemoveRecipient(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), Int32.Parse(inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1)));
                                break;
                            case "RemoveRecipients":
                                returnStr = ZalreRen.RemoveRecipients(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "GetRecipients":
                                returnStr = ZalreRen.GetRecipients(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            // If the container is Signed, a Yes/No dialog comes first. "Нет" gives
                            // an empty reply, and "Да" leads on to the file dialog. Any other
                            // status goes straight to the file dialog. dialogResult is read right
                            // after the call on the same thread, which is what the [ThreadStatic]
                            // fields make possible. In every branch, canceling the file dialog
                            // leaves returnStr empty.
                            case "AddDocument":
                                string cNum = inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1);
                                if (ZalreRen.CheckStatus(cNum) == CntStat.Signed)
                                {
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("AnswerDialog", "Подтверждение операции", "При добавлении документа, удалятся все электронные подписи.\nПродолжить?", 0, "", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    if (dialogResult)
                                    {
                                        dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("OpenFileDialog", "Добавить документ", "Все файлы|*.*", 0, "C:\\", false, true, true, true, "", "", false)));
                                        backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                        tmpFile = openFile;
                                        if (!string.IsNullOrEmpty(tmpFile))
                                        {
                                            returnStr = ZalreRen.AddDocument(cNum, tmpFile);
                                        }
                                    }
                                    else
                                    {
                                        returnStr = "";
                                    }
                                }
                                else
                                {
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("OpenFileDialog", "Добавить документ", "Все файлы|*.*", 0, "C:\\", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    tmpFile = openFile;
                                    if (!string.IsNullOrEmpty(tmpFile))
                                    {
                                        returnStr = ZalreRen.AddDocument(cNum, tmpFile);
                                    }
                                }
                                break;
                            case "AddDocumentRaw":
                                // This is the same ZalreRen.AddDocument name as above, with three
                                // request arguments instead of a chosen file path. No dialog is
                                // shown and no status check is made here.
                                returnStr = ZalreRen.AddDocument(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1));
                                break;
                            case "RemoveDocument":
                                returnStr = ZalreRen.RemoveDocument(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "RemoveDocuments":
                                returnStr = ZalreRen.RemoveDocuments(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "GetDocument":
                                returnStr = ZalreRen.GetDocument(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            // The folder dialog opens at the remembered saveDocPath when one
                            // exists. The target name is segment 2, decoded from base64, and the
                            // file content is ZalreRen.GetDocument for the same container and
                            // name. Exceptions inside the try block become a formatted error reply
                            // here and never reach ListenerCallback.
                            case "SaveDocument":
                                string cn = inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1);
                                string guid = inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1);
                                if (saveDocPath == null)
                                {
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("FolderBrowserDialog", "Сохранить документ", "", 0, "", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    if (!string.IsNullOrEmpty(openFile))
                                    {
                                        saveDocPath = openFile;
                                    }
                                }
                                else
                                {
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("FolderBrowserDialog", "Сохранить документ", "", 0, saveDocPath, false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    if (!string.IsNullOrEmpty(openFile))
                                    {
                                        saveDocPath = openFile;
                                    }
                                }
                                try
                                {
                                    if (!string.IsNullOrEmpty(saveDocPath))
                                    {
                                        // The decoded name must stay inside the chosen folder. For
                                        // example, with folder C:\Docs, saveDir is "C:\Docs\". The
                                        // name "..\x.txt" resolves to "C:\x.txt", which does not
                                        // start with saveDir, so it is rejected. An empty name
                                        // resolves to "C:\Docs\" itself, and the equal length
                                        // rejects that too. The comparison ignores case, as
                                        // Windows paths do.
                                        string saveDir = Path.GetFullPath(saveDocPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                        string saveFile = Path.GetFullPath(saveDocPath + "\\" + ZalreRen.ConvertFromBase64String(guid));
                                        if (!saveFile.StartsWith(saveDir, StringComparison.OrdinalIgnoreCase) || saveFile.Length == saveDir.Length)
                                        {
                                            throw new UnauthorizedAccessException("Недопустимое имя файла.");
                                        }
                                        // GetDocument's reply is treated as base64 and decoded to
                                        // bytes. WriteAllBytes creates the file or overwrites an
                                        // existing one of the same name.
                                        byte[] ByteContent = Convert.FromBase64String(ZalreRen.GetDocument(cn, guid));
                                        File.WriteAllBytes(saveFile, ByteContent);
                                    }
                                    // This line is reached whether or not a folder is set. It
                                    // encodes "OK" through the same helper that the Base64Encode
                                    // request uses.
                                    returnStr = ZalreRen.ConvertToBase64String("OK");
                                }
                                catch (Exception er)
                                {
                                    returnStr = ZalreRen.FormatErrorMessage(er.Message);
                                }
                                break;
                            case "SignDocument":
                                // The mode in segment 2 is trimmed and then chooses one of four
                                // signing paths. "0" reads certificate options from XML (base64)
                                // in segment 3. "1" asks for a PFX file and then a password. "2"
                                // and "3" pass segment 3 directly. In modes 2 and 3, empty
                                // password or time-stamp segments become null, but those segments
                                // must still be present. Any other mode leaves the reply empty.
                                if (inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1).Trim() == "0")
                                {
                                    ZalreRen.certOptions options = ZalreRen.Xml2CertStruct(ZalreRen.ConvertFromBase64String(inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1)));
                                    if (inputMessage.Split('&').Length < 5)
                                    {
                                        // With only four segments, the optional last argument is
                                        // null. A fifth segment, when present, is passed on.
                                        returnStr = ZalreRen.SignDocument(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), options.storeLocation, options.storeName, options.flag, options.multy, null);
                                    }
                                    else
                                    {
                                        returnStr = ZalreRen.SignDocument(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), options.storeLocation, options.storeName, options.flag, options.multy, inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1));
                                    }
                                }
                                else if (inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1).Trim() == "1")
                                {
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("OpenFileDialog", "Выбрать файл сертификата", "Файлы PKCS#12 (*.pfx)|*.pfx", 0, "C:\\", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    string certPath = openFile;
                                    // A canceled file dialog ends the case with an empty reply.
                                    // The password prompt runs only after a file was chosen, and
                                    // an empty password also ends with an empty reply.
                                    if (string.IsNullOrEmpty(certPath))
                                    {
                                        break;
                                    }
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("InnerDialog", "", "", 0, "", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    string certPass = openFile;
                                    if (string.IsNullOrEmpty(certPass))
                                    {
                                        break;
                                    }
                                    if (inputMessage.Split('&').Length < 4)
                                    {
                                        returnStr = ZalreRen.SignDocument(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), certPath, certPass, null);
                                    }
                                    else
                                    {
                                        returnStr = ZalreRen.SignDocument(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), certPath, certPass, inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1));
                                    }
                                }
                                else if (inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1).Trim() == "2")
                                {
                                    string certPass64 = null;
                                    string tsaService64 = null;
                                    // For example, "proc=SignDocument&cn=A&m=2&c=B&p=&t=" makes
                                    // both optional values null. Leaving out the "p=" or "t="
                                    // segments throws an index exception instead.
                                    if (!(string.IsNullOrEmpty(inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1))))
                                    {
                                        certPass64 = inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1);
                                    }
                                    if (!(string.IsNullOrEmpty(inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1))))
                                    {
                                        tsaService64 = inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1);
                                    }
                                    returnStr = ZalreRen.SignDocument2(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1), certPass64, tsaService64);
                                }
                                else if (inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1).Trim() == "3")
                                {
                                    string tsaService64 = null;
                                    if (!(string.IsNullOrEmpty(inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1))))
                                    {
                                        tsaService64 = inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1);
                                    }
                                    returnStr = ZalreRen.SignDocument3(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1), tsaService64);
                                }
                                break;
                            case "SignSignature":
                                // Follows the same four modes as SignDocument, but one extra
                                // argument sits at segment 2. The mode moves to segment 3 and
                                // every later argument moves up by one position.
                                if (inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1).Trim() == "0")
                                {
                                    ZalreRen.certOptions options = ZalreRen.Xml2CertStruct(ZalreRen.ConvertFromBase64String(inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1)));
                                    if (inputMessage.Split('&').Length < 6)
                                    {
                                        returnStr = ZalreRen.SignSignature(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), options.storeLocation, options.storeName, options.flag, options.multy, null);
                                    }
                                    else
                                    {
                                        returnStr = ZalreRen.SignSignature(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), options.storeLocation, options.storeName, options.flag, options.multy, inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1));
                                    }
                                }
                                else if (inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1).Trim() == "1")
                                {
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("OpenFileDialog", "Выбрать файл сертификата", "Файлы PKCS#12 (*.pfx)|*.pfx", 0, "C:\\", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    string certPath = openFile;
                                    if (string.IsNullOrEmpty(certPath))
                                    {
                                        break;
                                    }
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("InnerDialog", "", "", 0, "", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    string certPass = openFile;
                                    if (string.IsNullOrEmpty(certPass))
                                    {
                                        break;
                                    }
                                    if (inputMessage.Split('&').Length < 5)
                                    {
                                        returnStr = ZalreRen.SignSignature(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), certPath, certPass, null);
                                    }
                                    else
                                    {
                                        returnStr = ZalreRen.SignSignature(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), certPath, certPass, inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1));
                                    }
                                }
                                else if (inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1).Trim() == "2")
                                {
                                    string certPass64 = null;
                                    string tsaService64 = null;
                                    if (!(string.IsNullOrEmpty(inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1))))
                                    {
                                        certPass64 = inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1);
                                    }
                                    if (!(string.IsNullOrEmpty(inputMessage.Split('&')[6].Substring(inputMessage.Split('&')[6].Split('=')[0].Length + 1))))
                                    {
                                        tsaService64 = inputMessage.Split('&')[6].Substring(inputMessage.Split('&')[6].Split('=')[0].Length + 1);
                                    }
                                    returnStr = ZalreRen.SignSignature2(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1), certPass64, tsaService64);
                                }
                                else if (inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1).Trim() == "3")
                                {
                                    string tsaService64 = null;
                                    if (!(string.IsNullOrEmpty(inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1))))
                                    {
                                        tsaService64 = inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1);
                                    }
                                    returnStr = ZalreRen.SignSignature3(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1), tsaService64);
                                }
                                break;

                            case "RemoveSignature":
                                // Offers only modes "0" to "2", with the same layout as
                                // SignSignature. Mode 2 carries no time-stamp argument, and its
                                // password segment 5 must exist even when it is empty.
                                if (inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1).Trim() == "0")
                                {
                                    ZalreRen.certOptions options = ZalreRen.Xml2CertStruct(ZalreRen.ConvertFromBase64String(inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1)));
                                    returnStr = ZalreRen.RemoveSignature(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), options.storeLocation, options.storeName, options.flag, options.multy);
                                }
                                else if (inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1).Trim() == "1")
                                {
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("OpenFileDialog", "Выбрать файл сертификата", "Файлы PKCS#12 (*.pfx)|*.pfx", 0, "C:\\", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    string certPath = openFile;
                                    if (string.IsNullOrEmpty(certPath))
                                    {
                                        break;
                                    }
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("InnerDialog", "", "", 0, "", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    string certPass = openFile;
                                    if (string.IsNullOrEmpty(certPass))
                                    {
                                        break;
                                    }
                                    returnStr = ZalreRen.RemoveSignature(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), certPath, certPass);
                                }
                                else if (inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1).Trim() == "2")
                                {
                                    string certPass64 = null;
                                    if (!(string.IsNullOrEmpty(inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1))))
                                    {
                                        certPass64 = inputMessage.Split('&')[5].Substring(inputMessage.Split('&')[5].Split('=')[0].Length + 1);
                                    }
                                    returnStr = ZalreRen.RemoveSignature2(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), inputMessage.Split('&')[4].Substring(inputMessage.Split('&')[4].Split('=')[0].Length + 1), certPass64);
                                }
                                break;

                            case "Validate":
                                returnStr = ZalreRen.Validate(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "ValidateSignature":
                                returnStr = ZalreRen.ValidateSignature(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "EncryptContainer":
                                // Unlike the signing cases, the mode here is compared without
                                // Trim. The trailing 1 or 2 passed to EncryptContainer repeats the
                                // chosen mode. Mode 1 takes a path picked from .cer or .crt files,
                                // and mode 2 takes segment 3 from the request.
                                if (inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1) == "0")
                                {
                                    ZalreRen.certOptions options = ZalreRen.Xml2CertStruct(ZalreRen.ConvertFromBase64String(inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1)));
                                    returnStr = ZalreRen.EncryptContainer(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), options.storeLocation, options.storeName, options.flag, options.multy);
                                }
                                else if (inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1) == "1")
                                {
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("OpenFileDialog", "Выбрать файл сертификата", "Файлы сертификатов (*.cer,*.crt)|*.cer;*.crt", 0, "C:\\", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    string certPath = openFile;
                                    if (string.IsNullOrEmpty(certPath))
                                    {
                                        break;
                                    }
                                    returnStr = ZalreRen.EncryptContainer(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), certPath, 1);
                                }
                                else if (inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1) == "2")
                                {
                                    returnStr = ZalreRen.EncryptContainer(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1), 2);
                                }
                                break;
                            case "DecryptContainer":
                                // With exactly two segments, only the container argument is
                                // passed. Otherwise segments 2 and 3 are passed as two further
                                // arguments.
                                if (inputMessage.Split('&').Length < 3)
                                {
                                    returnStr = ZalreRen.DecryptContainer(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                }
                                else
                                {
                                    returnStr = ZalreRen.DecryptContainer(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1));
                                }
                                break;
                            case "Compress":
                                returnStr = ZalreRen.Compress(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "Decompress":
                                returnStr = ZalreRen.Decompress(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "GetDocList":
                                returnStr = ZalreRen.GetDocList(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "GetDocSigCount":
                                returnStr = ZalreRen.GetDocSigCount(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "GetDocSigners":
                                returnStr = ZalreRen.GetDocSigners(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "GetSigList":
                                returnStr = ZalreRen.GetSigList(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "ClearAll":
                                returnStr = ZalreRen.ClearAll();
                                break;
                            case "GetDocCount":
                                returnStr = ZalreRen.GetDocCount(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "GetSigCount":
                                returnStr = ZalreRen.GetSigCount(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "IsEncrypted":
                                returnStr = ZalreRen.IsEncrypted(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "GetStampInfo":
                                returnStr = ZalreRen.GetStampInfo(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "GetStampDate":
                                returnStr = ZalreRen.GetStampDate(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "CertVerify":
                                returnStr = ZalreRen.CertVerify(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1)
                                                                       , inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "CertVerify2":
                                returnStr = ZalreRen.CertVerify2(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1)
                                                                       , inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "CertView":
                                returnStr = ZalreRen.CertView(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1)
                                                                       , inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "SignatureInfo":
                                returnStr = ZalreRen.SignatureInfo(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1)
                                                                       , inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "CertificateInfo":
                                returnStr = ZalreRen.CertificateInfo(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1)
                                                                       , inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "CertificateInfo2":
                                returnStr = ZalreRen.CertificateInfo2(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1),
                                                                               inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1));
                                break;
                            case "GetCertificate":
                                // This case has no container argument, so the mode sits at segment
                                // 1. "0" uses certificate options from XML, "1" uses a certificate
                                // file picked in a dialog, and "2" passes segments 2 and 3 on. Any
                                // other value leaves the reply empty.
                                if (inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1) == "0")
                                {
                                    ZalreRen.certOptions options = ZalreRen.Xml2CertStruct(ZalreRen.ConvertFromBase64String(inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1)));
                                    returnStr = ZalreRen.GetCertificate(options.storeLocation, options.storeName, options.flag);
                                }
                                else if (inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1) == "1")
                                {
                                    dlg = ZalreRen.ConvertToBase64String(ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("OpenFileDialog", "Выбрать файл сертификата", "Файлы сертификатов (*.cer,*.crt)|*.cer;*.crt", 0, "C:\\", false, true, true, true, "", "", false)));
                                    backgroundWorker_DoWork(dlg, new System.ComponentModel.DoWorkEventArgs(null));
                                    string certPath = openFile;
                                    if (!string.IsNullOrEmpty(certPath))
                                    { 
                                       returnStr = ZalreRen.GetCertificate(certPath);
                                    }
                                }
                                if (inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1) == "2")
                                {
                                    returnStr = ZalreRen.GetCertificate(inputMessage.Split('&')[2].Substring(inputMessage.Split('&')[2].Split('=')[0].Length + 1), inputMessage.Split('&')[3].Substring(inputMessage.Split('&')[3].Split('=')[0].Length + 1));
                                }
                                break;
                            case "Base64Encode":
                                returnStr = ZalreRen.ConvertToBase64String(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "Base64Decode":
                                returnStr = ZalreRen.ConvertFromBase64String(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1));
                                break;
                            case "ShowDialog":
                                // Segment 1 must already be base64 XML dialog options in the form
                                // that backgroundWorker_DoWork decodes. Only openFile goes back to
                                // the client. MessageDialog and AnswerDialog set dialogResult
                                // instead, so for them the reply is the base64 of an empty string.
                                backgroundWorker_DoWork(inputMessage.Split('&')[1].Substring(inputMessage.Split('&')[1].Split('=')[0].Length + 1), new System.ComponentModel.DoWorkEventArgs(null));
                                returnStr = ZalreRen.ConvertToBase64String(openFile);
                                break;
                            case "GetVersion":
                                returnStr = GetVersion();
                                break;
                            default:
                                break;

                        }
                    }
                    else if (inputMessage.Contains("hello"))
                    {
                        returnStr = "hello from zenrivik";
                    }
                }
            }

            return returnStr;
        }

        /// <summary>
        /// Called directly with no BackgroundWorker involved: sender carries the base64 XML
        /// options, and e is not used. It runs on the request thread and blocks it until the user
        /// closes the dialog, because Invoke waits for the UI thread. Answers go to openFile for
        /// file, folder, save and password dialogs, and to dialogResult for message dialogs.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Ответ прежнего окна не переходит к этому
            openFile = "";
            dialogResult = false;
            // This decode sits outside the try block. Bad base64 or XML therefore throws back into
            // ProcessRequest, and the client gets the error reply instead of a message box.
            ZalreRen.dlgOptions options = ZalreRen.Xml2Struct(ZalreRen.ConvertFromBase64String(sender.ToString()));
            try
            {
                if (options.Type == "OpenFileDialog")
                {
                    OpenFileDialog openFileDlg = new OpenFileDialog();
                    openFileDlg.Title = options.Title;
                    openFileDlg.InitialDirectory = options.InitDir;
                    openFileDlg.Filter = options.Filter;
                    openFileDlg.FilterIndex = options.FilterIndex;
                    openFileDlg.RestoreDirectory = options.RestoreDir;
                    ShowOpenFileDialogInvoker opfInvoker = new ShowOpenFileDialogInvoker(openFileDlg.ShowDialog);
                    // openFile gets the full path of the chosen file. Cancel or close resets it to
                    // "", which ProcessRequest treats as "no file".
                    if (Invoke(opfInvoker).Equals(DialogResult.OK))
                    {
                        openFile = openFileDlg.FileName;
                    }
                    else
                    {
                        openFile = "";
                    }
                    openFileDlg.Dispose();
                }


                else if (options.Type == "FolderBrowserDialog")
                {
                    // SelectedPath sets both where the dialog opens and the path returned on OK.
                    // The empty InitDir used on the first SaveDocument leaves the starting folder
                    // to the dialog.
                    FolderBrowserDialog saveDlg = new FolderBrowserDialog();
                    saveDlg.SelectedPath = options.InitDir;

                    ShowFolderBrowserDialogInvoker svInvoker = new ShowFolderBrowserDialogInvoker(saveDlg.ShowDialog);
                    if (Invoke(svInvoker).Equals(DialogResult.OK))
                    {
                        openFile = saveDlg.SelectedPath;
                    }
                    else
                    {
                        openFile = "";
                    }
                }

                else if (options.Type == "SaveFileDialog")
                {
                    SaveFileDialog saveFileDlg = new SaveFileDialog();
                    saveFileDlg.Title = options.Title;
                    saveFileDlg.FileName = options.FileName;
                    saveFileDlg.DefaultExt = options.DefaultExt;
                    saveFileDlg.InitialDirectory = options.InitDir;
                    saveFileDlg.Filter = options.Filter;
                    saveFileDlg.FilterIndex = options.FilterIndex;
                    saveFileDlg.RestoreDirectory = options.RestoreDir;
                    // options.FileName serves both as the dialog's default file name and as the
                    // key for looking up the container. The lookup happens before the dialog
                    // opens, so the container is fetched even if the user then cancels.
                    ZenrivikContainer cnt = ZalreRen.cs.GetCnt(options.FileName);
                    ShowSaveFileDialogInvoker sfInvoker = new ShowSaveFileDialogInvoker(saveFileDlg.ShowDialog);
                    if (Invoke(sfInvoker).Equals(DialogResult.OK))
                    {
                      
                        if (!options.BinaryFile)
                        {
                            // In text mode, InnerData goes through a UTF-8 byte stream and is read
                            // back as a string before it is written. StreamWriter's default
                            // encoding writes the file as UTF-8 without a byte-order mark.
                            using(MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(cnt.InnerData)))
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    using (StreamWriter writer = new StreamWriter(saveFileDlg.FileName))
                                    {
                                        writer.Write(reader.ReadToEnd());
                                        writer.Close();
                                        writer.Dispose();

                                    }
                                    reader.Close();
                                    reader.Dispose();

                                }
                            }

                        }
                        else
                        {
                            // In binary mode, InnerData must be base64; invalid data throws
                            // FormatException, which ends up in the message box below.
                            byte[] bContent = Convert.FromBase64String(cnt.InnerData);
                            File.WriteAllBytes(saveFileDlg.FileName, bContent);

                        }
                        openFile = saveFileDlg.FileName;
                    }
                    else
                    {
                        openFile = "";
                    }
                    saveFileDlg.Dispose();
                }
                else if (options.Type == "InnerDialog")
                {
                    // The typed password comes back in openFile, so callers read it from the same
                    // field as a file path. An empty entry counts as canceled for them.
                    frmInputBox frm = new frmInputBox();
                    frm.Owner = this;
                    frm.txtPassword.Focus();
                    ShowOpenFileDialogInvoker opfInvoker = new ShowOpenFileDialogInvoker(frm.ShowDialog);
                    if (Invoke(opfInvoker).Equals(DialogResult.OK))
                    {
                        openFile = frm.txtPass;
                    }
                    else
                    {
                        openFile = "";
                    }
                    frm.Dispose();
                }
                else if (options.Type == "MessageDialog")
                {
                    frmMessageBox frm = new frmMessageBox();
                    frm.Owner = this;
                    frm.Text = options.Title;
                    frm.label1.Text = options.Filter;
                    frm.btnOk.Text = "OK";
                    // Only the OK button is shown, and it is moved to the place where the
                    // AnswerDialog branch leaves room for two buttons. The label text comes from
                    // the options' Filter field.
                    frm.btnOk.Location = new System.Drawing.Point(116, 87);
                    frm.btnCancel.Visible = false;
                    ShowOpenFileDialogInvoker opfInvoker = new ShowOpenFileDialogInvoker(frm.ShowDialog);
                    if (Invoke(opfInvoker).Equals(DialogResult.OK))
                    {
                        dialogResult = true;
                    }
                    else
                    {
                        dialogResult = false;
                    }
                    frm.Dispose();
                }
                else if (options.Type == "AnswerDialog")
                {
                    frmMessageBox frm = new frmMessageBox();
                    frm.Owner = this;
                    frm.Text = options.Title;
                    frm.label1.Text = options.Filter;
                    // Yes maps to DialogResult.OK and sets dialogResult to true. Any other way of
                    // closing the form, including "Нет", leaves it false.
                    frm.btnOk.Text = "Да";
                    frm.btnOk.Location = new System.Drawing.Point(16, 87);
                    frm.btnCancel.Text = "Нет";
                    frm.btnCancel.Visible = true;
                    ShowOpenFileDialogInvoker opfInvoker = new ShowOpenFileDialogInvoker(frm.ShowDialog);
                    if (Invoke(opfInvoker).Equals(DialogResult.OK))
                    {
                        dialogResult = true;
                    }
                    else
                    {
                        dialogResult = false;
                    }
                    frm.Dispose();
                }
            }
            catch (Exception err)
            {
                // Exceptions from showing a dialog or writing a save file end up in this message
                // box. The calling request then goes on with the reset value, an empty string or
                // false.
                MessageBox.Show(err.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serializes appends from concurrent request threads to the shared log file.
        /// </summary>
        private static object sync = new object();

        /// <summary>
        /// Appends one line to a per-day file in a Log folder under the application base directory.
        /// The file name is the AppDomain's friendly name, an underscore and the day.month.year,
        /// and each line is stamped to the millisecond. The lock covers only the append, and the
        /// text is written as Windows-1251. Any failure is swallowed, so logging can never break a
        /// request.
        /// </summary>
        public static void LogWriter(string err)
        {
            try
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);

                string path = Path.Combine(logDir, string.Format("{0}_{1:dd.MM.yyy}.log", AppDomain.CurrentDomain.FriendlyName, DateTime.Now));
                string text = string.Format("[{0:dd.MM.yyy HH:mm:ss.fff}] {1}\r\n", DateTime.Now, err);
                lock (sync)
                {
                    File.AppendAllText(path, text, System.Text.Encoding.GetEncoding("Windows-1251"));
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// A right click builds a fresh context menu each time and disposes the previous one.
        /// NotifyIcon shows its ContextMenu when the right button is released, so a menu assigned
        /// here on button-down appears on the same click. A left click shows the balloon again with
        /// its last text.
        /// </summary>
        private void notifyIcon_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                MenuItem menuAbout = new MenuItem("&О программе");
                MenuItem menuHelp = new MenuItem("&Справка");
                MenuItem menuExit = new MenuItem("&Выход");
                menuAbout.Click += new System.EventHandler(menuAbout_Click);
                menuHelp.Click += new System.EventHandler(menuHelp_Click);
                menuExit.Click += new System.EventHandler(menuExit_Click);

                ContextMenu mnu = new ContextMenu();
                mnu.MenuItems.Add(menuAbout);
                mnu.MenuItems.Add(menuHelp);
                mnu.MenuItems.Add(menuExit);
                notifyIcon.ContextMenu?.Dispose();
                notifyIcon.ContextMenu = mnu;

            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                notifyIcon.ShowBalloonTip(100);
            }
        }
        private void menuAbout_Click(object sender, EventArgs e)
        {
            string version = GetVersion();
            // The address in this text repeats the listener prefix set in frmMain_Load and has to
            // be kept in step with it.
            MessageBox.Show(this, "Крипто-сервис ГУП \"LORNETIA\" работает.\n"
                            + "Версия " + version
                            + "\nЗадействованный адрес http://localhost:57336", System.Windows.Forms.Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        /// <summary>
        /// The PDF is opened by a path relative to the current working directory, through the
        /// shell's file association. On Unix-like systems xdg-open opens it instead. Failures such
        /// as a missing file or no associated viewer are shown in a message box.
        /// </summary>
        private void menuHelp_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = "zalreren_help.pdf";
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Mono не открывает документ по имени файла: справку открывает средство системы
                    process.StartInfo.FileName = "xdg-open";
                    process.StartInfo.Arguments = "zalreren_help.pdf";
                }
                process.Start();
            }
            catch (Exception er)
            {
                MessageBox.Show(this, er.Message, System.Windows.Forms.Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK);
            }
        }
        private void menuExit_Click(object sender, EventArgs e)
        {
            // Close raises FormClosed, which stops the listener and removes the tray icon before
            // the form is disposed.
            Close();
            Dispose();
        }

        private string GetVersion()
        {
            string version = "";
            //Получить версию сборки
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                version = ApplicationDeployment.CurrentDeployment.CurrentVersion.Major.ToString() + "." +
                          ApplicationDeployment.CurrentDeployment.CurrentVersion.Minor.ToString() + "." +
                          ApplicationDeployment.CurrentDeployment.CurrentVersion.Build.ToString() + "." +
                          ApplicationDeployment.CurrentDeployment.CurrentVersion.Revision.ToString();
            }
            if (string.IsNullOrEmpty(version))
            {
                version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            return version;
        }

        /// <summary>
        /// Only for network-deployed runs: the deployment's .appref-ms shortcut is copied from the
        /// desktop to the Startup folder if it is not already there, so Windows launches the
        /// application at logon. Any error, such as the desktop shortcut being absent, is ignored
        /// and the application runs without the startup entry.
        /// </summary>
        void SetStartupIcon()
        {
            try
            {
                if (ApplicationDeployment.IsNetworkDeployed)
                {
                    var shortcutPathD = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ZALREREN.appref-ms");
                    var shortcutPathS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "ZALREREN.appref-ms");
                    if (!File.Exists(shortcutPathS))
                    {
                        File.Copy(shortcutPathD, shortcutPathS);
                    }
                }
            }
            catch
            {

            }

        }
    }
}
