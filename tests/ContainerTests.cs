/*
 * Drives the running frmMain through HTTP requests, one fact per group of container operations:
 * creating, listing, deleting and uploading containers, document info, signers, recipients, raw
 * data, attached documents, compression, encryption, certificates and dialogs. Each test that
 * needs a container makes a fresh one with NewContainer and reads replies as plain strings, so
 * most failures are checked by their exact Russian error text. Steps that open a window run inside
 * WithDialog, with the answer built by Answer or AnswerFile as its first argument. TrayTests, in
 * its own collection, reaches private members of frmMain by reflection to open and click the tray
 * menu.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static ZALREREN.Tests.Host;

namespace ZALREREN.Tests
{
    /// <summary>
    /// Задания контейнера через frmMain по HTTP.
    /// </summary>
    [Collection("host")]
    public class ContainerTests
    {
        [Fact]
        public void GetAndHelloAnswer()
        {
            // A null body gets the status text and "hello" gets a fixed greeting. A request given
            // another site's URL as its second argument is refused with HTTP 403, which surfaces
            // as WebException.
            Assert.Equal("ZALREREN is working.", Send(null));
            Assert.Equal("hello from zenrivik", Send("hello"));
            var refused = Assert.Throws<WebException>(() => Send("proc=CreateContainer", "http://other.example"));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
        }

        [Fact]
        public void CreatedContainerIsListedAndClean()
        {
            var c = NewContainer();
            // D(c) must parse as a GUID.
            Assert.True(Guid.TryParse(D(c), out _));
            // A fresh container is listed with a path equal to its name and status Clean, and its
            // content is already an XML document.
            Assert.Contains("<cnt name='" + D(c) + "' path='" + D(c) + "' status='Clean' />", Call("GetContainers"));
            Assert.Equal("Clean", Call("GetStatus", c));
            Assert.StartsWith("<?xml", Call("GetContainerContent", c));
        }

        [Fact]
        public void DeletedContainerIsGone()
        {
            var c = NewContainer();
            Assert.Equal("OK", Call("DeleteContainer", c));
            // After deletion the name is unknown, so reading the content gives the not-found error
            // instead of OK.
            Assert.Equal("Ошибка.Контейнер документов не найден.", Call("GetContainerContent", c));
        }

        [Fact]
        public void ClearAllEmptiesTheList()
        {
            NewContainer();
            // ClearAll removes every container in the shared host, not just the one created here,
            // which leaves an empty root.
            Assert.Equal("OK", Call("ClearAll"));
            Assert.Equal("<root></root>", Call("GetContainers"));
        }

        [Fact]
        public void EmptyNameIsRefused()
        {
            // An empty container name is refused by both readers and writers. For UploadContainer
            // the first argument is the content, so an empty one gives the missing-data error
            // instead.
            Assert.Equal("Ошибка.Не указано имя контейнера документов.", Call("GetContainerContent", ""));
            Assert.Equal("Ошибка.Не указано имя контейнера документов.", Call("AddSigner", "", B("a"), B("b")));
            Assert.Equal("Ошибка.Нет данных контейнера.", Call("UploadContainer", ""));
        }

        [Fact]
        public void UploadKeepsAGuidNameAndRefusesItTwice()
        {
            var content = Post("GetContainerContent", NewContainer());
            var name = Guid.NewGuid().ToString();
            // A GUID name is kept as given. Uploading under it again returns "98989898" instead of
            // the name, and a non-GUID name is replaced by another one.
            Assert.Equal(name, Call("UploadContainer", content, B(name)));
            Assert.Equal("98989898", Call("UploadContainer", content, B(name)));
            Assert.NotEqual(name, Call("UploadContainer", content, B("not a guid")));
            // Without a name the host picks one, and the uploaded copy of a fresh container is
            // Clean.
            var unnamed = Post("UploadContainer", content);
            Assert.Equal("Clean", Call("GetStatus", unnamed));
            // Well-formed XML that is not a container is refused.
            Assert.Equal("Ошибка.Файл не является электронным документом.", Call("UploadContainer", B("<?xml version=\"1.0\"?><x/>")));
        }

        [Fact]
        public void LoadContainerFromFileDialog()
        {
            var path = Path.Combine(Path.GetTempPath(), "loaded.xml");
            File.WriteAllText(path, Call("GetContainerContent", NewContainer()));
            // The open-file dialog titled Загрузить контейнер is answered with the temp file, and
            // the listing then shows only its file name as the path.
            var c = WithDialog(AnswerFile("Загрузить контейнер", path), () => Post("LoadContainer"));
            Assert.Equal("Clean", Call("GetStatus", c));
            Assert.Contains("path='loaded.xml' status='Clean'", Call("GetContainers"));
        }

        [Fact]
        public void DocumentInfoIsReplaced()
        {
            var c = NewContainer();
            // A new container has no info. Each SetDocumentInfo replaces the whole block, so only
            // <a>2</a> is left, and it comes back with an empty xmlns added.
            Assert.Equal("", Call("GetDocumentInfo", c));
            Assert.Equal("OK", Call("SetDocumentInfo", c, B("<info><a>1</a></info>")));
            Assert.Equal("OK", Call("SetDocumentInfo", c, B("<info><a>2</a></info>")));
            Assert.Equal("<info xmlns=\"\"><a>2</a></info>", Call("GetDocumentInfo", c));
        }

        [Theory]
        [InlineData("type")]
        [InlineData("number")]
        [InlineData("date")]
        [InlineData("container/version")]
        [InlineData("container/implementation/post")]
        [InlineData("container/implementation/fio")]
        public void DocInfoParameterIsStored(string name)
        {
            // Each listed path, nested ones included, stores a Cyrillic value and reads it back
            // unchanged.
            var c = NewContainer();
            Assert.Equal("OK", Call("SetDocInfoParameter", c, B(name), B("Значение 1")));
            Assert.Equal("Значение 1", Call("GetDocInfoParameterValue", c, B(name)));
        }

        [Fact]
        public void UnknownDocInfoParameterIsRefused()
        {
            var c = NewContainer();
            // An unknown path is refused on both set and get, and an empty path gives a separate
            // error.
            Assert.Equal("Ошибка.Параметр не найден.", Call("SetDocInfoParameter", c, B("missing"), B("x")));
            Assert.Equal("Ошибка.Параметр не найден.", Call("GetDocInfoParameterValue", c, B("missing")));
            Assert.Equal("Ошибка.Не указан параметр.", Call("GetDocInfoParameterValue", c, ""));
        }

        [Theory]
        [InlineData("container/header", "<p>Первый<br>второй", "<HTML xmlns=\"http://www.w3.org/1999/xhtml\"><p>Первый<br />второй</p></HTML>")]
        [InlineData("container/content", "Просто текст & ещё", "<HTML xmlns=\"http://www.w3.org/1999/xhtml\">Просто текст &amp; ещё</HTML>")]
        public void HtmlHeaderAndContentBecomeXhtml(string name, string html, string xhtml)
        {
            // HTML values of header and content are stored as XHTML inside an HTML root in the
            // XHTML namespace. In the first case the open <p> is closed and <br> is written as <br
            // />; in the second the bare & comes back as &amp;.
            var c = NewContainer();
            Assert.Equal("OK", Call("SetDocInfoParameter", c, B(name), B(html)));
            Assert.Equal(xhtml, Call("GetDocInfoParameterValue", c, B(name)));
        }

        [Fact]
        public void LogoReplacesTheStyleBackground()
        {
            var c = NewContainer();
            // The Base64 text is placed as a data URI in the style's background, and an empty
            // image is refused.
            Assert.Equal("OK", Call("SetDocInfoLogo", c, "iVBORw0KGgo="));
            Assert.Contains("background:url(Data:image/png;base64,iVBORw0KGgo=);", Call("GetContainerContent", c));
            Assert.Equal("Ошибка.Не задано изображение логотипа.", Call("SetDocInfoLogo", c, ""));
        }

        [Fact]
        public void SignersAreAddedAndRemoved()
        {
            var c = NewContainer();
            // The line break inside the name is dropped: "Иванов\r\nИ.И." is stored as
            // "ИвановИ.И.".
            Assert.Equal("OK", Call("AddSigner", c, B("Директор"), B("Иванов\r\nИ.И.")));
            Assert.Equal("<root><signaturestextinfo><post>Директор</post><fio>ИвановИ.И.</fio></signaturestextinfo></root>", Call("GetSigners", c));
            // Signers are removed by index, 0 being the first, and RemoveSigners clears them all.
            Assert.Equal("OK", Call("RemoveSigner", c, "0"));
            Assert.Equal("<root></root>", Call("GetSigners", c));
            Call("AddSigner", c, B("Директор"), B("Петров"));
            Assert.Equal("OK", Call("RemoveSigners", c));
            Assert.Equal("<root></root>", Call("GetSigners", c));
        }

        [Fact]
        public void RawDataIsKept()
        {
            var c = NewContainer();
            // Raw data round-trips, and after RemoveRawData the reply for it is empty.
            Assert.Equal("OK", Call("AddRawData", c, B("сырые данные")));
            Assert.Equal("сырые данные", Call("GetRawData", c));
            Assert.Equal("OK", Call("RemoveRawData", c));
            Assert.Equal("", Post("GetRawData", c));
        }

        [Fact]
        public void RecipientsAreAddedAndRemoved()
        {
            var c = NewContainer();
            Assert.Equal("OK", Call("AddRecipient", c, B("Организация"), B("Отдел"), B("Инженер"), B("Сидоров")));
            // A recipient needs only the organisation; empty fields are kept as empty elements, in
            // the order they were added.
            Assert.Equal("OK", Call("AddRecipient", c, B("Вторая"), "", "", ""));
            Assert.Equal("<root><destination><org>Организация</org><branch>Отдел</branch><post>Инженер</post><fio>Сидоров</fio></destination>"
                + "<destination><org>Вторая</org><branch></branch><post></post><fio></fio></destination></root>", Call("GetRecipients", c));
            // Removing index 0 drops the first recipient, and the second moves to the front.
            Assert.Equal("OK", Call("RemoveRecipient", c, "0"));
            Assert.StartsWith("<root><destination><org>Вторая</org>", Call("GetRecipients", c));
            Assert.Equal("OK", Call("RemoveRecipients", c));
            Assert.Equal("<root></root>", Call("GetRecipients", c));
            // A recipient with every field empty is refused.
            Assert.Equal("Ошибка.Не указаны данные получателя.", Call("AddRecipient", c, "", "", "", ""));
        }

        [Fact]
        public void RawDocumentsAreListedReadAndRemoved()
        {
            var c = NewContainer();
            // AddDocumentRaw replies with the stored name in the same form it was sent. A second
            // a.txt is refused, and any document turns the status to Filled.
            Assert.Equal(B("a.txt"), Post("AddDocumentRaw", c, B("a.txt"), B("first")));
            Assert.Equal(B("b.pdf"), Post("AddDocumentRaw", c, B("b.pdf"), B("second")));
            Assert.Equal("Ошибка.В контейнере уже есть файл с таким именем.", Call("AddDocumentRaw", c, B("a.txt"), B("x")));
            Assert.Equal("Filled", Call("GetStatus", c));
            Assert.Equal("2", Call("GetDocCount", c));
            // Sizes are byte counts of the data: "first" is 5 and "second" is 6.
            Assert.Equal("<docs><doc name='a.txt' size='5' /><doc name='b.pdf' size='6' /></docs>", Call("GetDocList", c));
            // The .pdf document is embedded as a data URI typed application/pdf even though its
            // data is plain text, so the type follows the name.
            Assert.Contains("href=\"data:application/pdf;base64,", Call("GetContainerContent", c));
            Assert.Equal("first", Call("GetDocument", c, B("a.txt")));
            Assert.Equal("OK", Call("RemoveDocument", c, B("a.txt")));
            Assert.Equal("1", Call("GetDocCount", c));
            Assert.Equal("OK", Call("RemoveDocuments", c));
            Assert.Equal("0", Call("GetDocCount", c));
            // With no documents left, the status goes back to Clean.
            Assert.Equal("Clean", Call("GetStatus", c));
        }

        [Fact]
        public void AddDocumentFromFileDialog()
        {
            var c = NewContainer();
            var path = Path.Combine(Path.GetTempPath(), "added.txt");
            File.WriteAllText(path, "из файла");
            // The file chosen in the Добавить документ dialog is added under its own file name.
            Assert.Equal("added.txt", D(WithDialog(AnswerFile("Добавить документ", path), () => Post("AddDocument", c))));
            Assert.Equal("из файла", Call("GetDocument", c, B("added.txt")));
        }

        [Fact]
        public void SaveDocumentIntoTheChosenFolder()
        {
            var c = NewContainer();
            Post("AddDocumentRaw", c, B("saved-by-test.txt"), B("сохранено"));
            var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "saved-by-test.txt");
            // The target in the home folder is removed before and after the test, so a file left
            // from an earlier run cannot pass the check.
            File.Delete(saved);
            // В окне выбора папки Mono: «Personal» (домашний каталог) и OK.
            var answer = Answer("Browse For Folder", null, "mousemove --window %w 101 87 click 1", "key Return");
            Assert.Equal("OK", WithDialog(answer, () => Call("SaveDocument", c, B("saved-by-test.txt"))));
            Assert.Equal("сохранено", File.ReadAllText(saved));
            File.Delete(saved);
        }

        [Fact]
        public void CompressedContainerComesBackAndUploadsBack()
        {
            var c = NewContainer();
            Post("AddDocumentRaw", c, B("a.txt"), B("x"));
            // Compress moves the status to Compressed, and in that status AddRawData is refused.
            Assert.Equal("OK", Call("Compress", c));
            Assert.Equal("Compressed", Call("GetStatus", c));
            Assert.Equal("Ошибка.Текущий статус контейнера не позволяет выполнить операцию.", Call("AddRawData", c, B("x")));
            // The compressed content uploads as a new container that is again Compressed.
            var packed = Post("GetContainerContent", c);
            Assert.Equal("Compressed", Call("GetStatus", Post("UploadContainer", packed)));
            // Decompress returns the status to Filled; a second Decompress is refused with the
            // document-status error, not the container-status one.
            Assert.Equal("OK", Call("Decompress", c));
            Assert.Equal("Filled", Call("GetStatus", c));
            Assert.Equal("Ошибка.Текущий статус документа не позволяет выполнить операцию.", Call("Decompress", c));
        }

        [Fact]
        public void EncryptForCertificateDataAndDecryptWithPfx()
        {
            var c = NewContainer();
            Call("AddRawData", c, B("тайна"));
            // Encrypting for user.crt, passed as Base64 data in the XML, hides the plain text and
            // sets the status to Crypted; while the container is encrypted, raw data cannot be
            // read.
            Assert.Equal("OK", Call("EncryptContainer", c, "2", B("<root><cert data='" + File64("user.crt") + "'/></root>")));
            Assert.Equal("True", Call("IsEncrypted", c));
            Assert.Equal("Crypted", Call("GetStatus", c));
            Assert.DoesNotContain("тайна", Call("GetContainerContent", c));
            Assert.Equal("Ошибка.Текущий статус контейнера не позволяет выполнить операцию.", Call("GetRawData", c));
            // The key from other.pfx does not match the only recipient and is refused, while
            // user.pfx decrypts.
            Assert.Equal("Ошибка.Сертификат для расшифрования документа не подходит.", Call("DecryptContainer", c, File64("other.pfx"), B(Password)));
            Assert.Equal("OK", Call("DecryptContainer", c, File64("user.pfx"), B(Password)));
            Assert.Equal("False", Call("IsEncrypted", c));
            Assert.Equal("тайна", Call("GetRawData", c));
            // Получателей двое: подходит ключ любого из них, и из .pfx, и из хранилища
            Assert.Equal("OK", Call("EncryptContainer", c, "2", B("<root><cert data='" + File64("user.crt") + "'/><cert data='" + File64("other.crt") + "'/></root>")));
            Assert.Equal("OK", Call("DecryptContainer", c, File64("other.pfx"), B(Password)));
            Assert.Equal("OK", Call("EncryptContainer", c, "2", B("<root><cert data='" + File64("other.crt") + "'/><cert data='" + File64("user.crt") + "'/></root>")));
            Assert.Equal("OK", Call("DecryptContainer", c));
            Assert.Equal("тайна", Call("GetRawData", c));
        }

        [Fact]
        public void EncryptForStoreCertificateAndDecryptFromStore()
        {
            var c = NewContainer();
            Call("AddRawData", c, B("тайна"));
            Assert.Equal("OK", Call("EncryptContainer", c, "0", B(Store)));
            // Encrypting an already encrypted container is refused, and so is decrypting one that
            // is no longer encrypted.
            Assert.Equal("Ошибка.Текущий статус документа не позволяет выполнить операцию.", Call("EncryptContainer", c, "0", B(Store)));
            Assert.Equal("OK", Call("DecryptContainer", c));
            Assert.Equal("тайна", Call("GetRawData", c));
            Assert.Equal("Ошибка.Текущий статус документа не позволяет выполнить операцию.", Call("DecryptContainer", c));
        }

        [Fact]
        public void EncryptForCertificateFileFromDialog()
        {
            var c = NewContainer();
            var answer = AnswerFile("Выбрать файл сертификата", Path.Combine(Pki, "user.crt"));
            // With "1" the certificate comes from the file dialog, and decrypting without
            // arguments then works as in the store test.
            Assert.Equal("OK", WithDialog(answer, () => Call("EncryptContainer", c, "1")));
            Assert.Equal("OK", Call("DecryptContainer", c));
        }

        [Fact]
        public void CertificateFromStoreAndFromFile()
        {
            // The store description selects user.crt; changing the store name from My to
            // AddressBook selects few.crt instead.
            Assert.Equal(File64("user.crt"), Post("GetCertificate", "0", B(Store)));
            Assert.Equal(File64("few.crt"), Post("GetCertificate", "0", B(Store.Replace(">My<", ">AddressBook<"))));
            var answer = AnswerFile("Выбрать файл сертификата", Path.Combine(Pki, "other.crt"));
            Assert.Equal(File64("other.crt"), WithDialog(answer, () => Post("GetCertificate", "1")));
        }

        [Fact]
        public void CertificateInfoVerifyAndView()
        {
            // CertificateInfo reads a .crt with an empty password and a .pfx with its password,
            // and reports subject, key usage and serial as XML elements.
            var info = Call("CertificateInfo", File64("user.crt"), "");
            Assert.Contains("<subject>CN=ZALREREN Test user</subject>", info);
            Assert.Contains("<key_usage>DataEncipherment, KeyEncipherment, NonRepudiation, DigitalSignature</key_usage>", info);
            Assert.Contains("<serial>1000</serial>", Call("CertificateInfo", File64("user.pfx"), B(Password)));
            // CertVerify2 answers an empty string for a certificate that passes, and an <error>
            // list inside root for self.crt.
            Assert.Equal("", Call("CertVerify2", File64("user.crt"), ""));
            Assert.StartsWith("<root><error>", Call("CertVerify2", File64("self.crt"), ""));
            Assert.Equal("OK", Call("CertView", File64("user.crt"), ""));
        }

        [Fact]
        public void Base64RoundTripAndVersion()
        {
            Assert.Equal(B("привет"), Post("Base64Encode", "привет"));
            Assert.Equal("привет", Post("Base64Decode", B("привет")));
            // GetVersion answers the version of the assembly that holds frmMain.
            Assert.Equal(typeof(frmMain).Assembly.GetName().Version.ToString(), Post("GetVersion"));
        }

        [Fact]
        public void ShowDialogAnswersTheChosenFile()
        {
            var dlg = ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("OpenFileDialog", "Выбор файла", "Все файлы|*.*", 0, "", false, true, true, true, "", "", false));
            var path = Path.Combine(Pki, "user.crt");
            // ShowDialog takes the dialog description built by DlgStruct2Xml and answers with the
            // path chosen in that window.
            Assert.Equal(path, WithDialog(AnswerFile("Выбор файла", path), () => Call("ShowDialog", B(dlg))));
            // Окно сообщения не отвечает путём, выбранным в прежнем окне
            var message = ZalreRen.DlgStruct2Xml(new ZalreRen.dlgOptions("MessageDialog", "Сообщение", "Текст", 0, "", false, true, true, true, "", "", false));
            Assert.Equal("", WithDialog(Answer("Сообщение", null, "key Return"), () => Call("ShowDialog", B(message))));
        }
    }
}

namespace ZALREREN.Tests
{
    /// <summary>
    /// Меню значка в лотке: «О программе», «Справка» и «Выход» (последним, служба останавливается).
    /// </summary>
    [Collection("tray")]
    public class TrayTests
    {
        /// <summary>
        /// Host fixture of the tray collection, which gives access to the running form.
        /// </summary>
        private readonly Host host;

        public TrayTests(Host host)
        {
            this.host = host;
        }

        [Fact]
        public void TrayMenuAboutHelpAndExit()
        {
            var form = host.Form;
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // notifyIcon and notifyIcon_MouseDown are private, so they are reached by reflection.
            // The handler runs on the form's thread through Invoke with a right-button event,
            // after which the icon's ContextMenu holds the items checked below.
            var icon = (NotifyIcon)typeof(frmMain).GetField("notifyIcon", flags).GetValue(form);
            form.Invoke(new Action(() => typeof(frmMain).GetMethod("notifyIcon_MouseDown", flags).Invoke(form, new object[] { icon, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0) })));
            var items = icon.ContextMenu.MenuItems;
            Assert.Equal(new[] { "&О программе", "&Справка", "&Выход" }, new[] { items[0].Text, items[1].Text, items[2].Text });

            // The answer clicks inside the window titled OK, and Wait(30000) allows up to 30
            // seconds for that answer to complete.
            var about = Answer("OK", null, "mousemove --window %w 10 10 click 1");
            form.Invoke(new Action(() => items[0].PerformClick()));
            Assert.True(about.Wait(30000));

            // «Справка» открывает zalreren_help.pdf из рабочего каталога средством системы (xdg-open).
            Assert.True(File.Exists("zalreren_help.pdf"));
            // A fake xdg-open that writes its arguments to a log is put first on PATH, so Справка
            // is recorded instead of opening a viewer.
            var opened = Path.Combine(Path.GetTempPath(), "xdg-open.log");
            File.Delete(opened);
            var bin = Path.Combine(Path.GetTempPath(), "fake-bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$@\" > " + opened + "\n");
            Run("chmod", "+x " + Path.Combine(bin, "xdg-open"));
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            form.Invoke(new Action(() => items[1].PerformClick()));
            // Polls for the log up to 50 times at 100 ms, about 5 seconds, since the log may
            // appear after PerformClick returns.
            for (var i = 0; i < 50 && !File.Exists(opened); i++)
                Thread.Sleep(100);
            // PATH is restored before the assertion, so a failure does not leave the fake xdg-open
            // first on it.
            Environment.SetEnvironmentVariable("PATH", path);
            Assert.Contains("zalreren_help.pdf", File.ReadAllText(opened));

            // After Выход nothing answers, so the next request throws WebException.
            form.Invoke(new Action(() => items[2].PerformClick()));
            Assert.Throws<WebException>(() => Send(null));
        }
    }
}
