/*
 * Keeps XML document containers in the shared static store cs. Every operation is a static method
 * that takes and returns Base64 text of UTF-8 strings, and reports a failure as the Base64 of
 * "Ошибка." plus the message instead of throwing. A container enters the store through
 * CreateContainer, LoadContainer or UploadContainer under a GUID-shaped key. Later calls decode
 * that key, fetch the entry, parse its InnerData into an XmlDocument with whitespace preserved,
 * change it and write the markup back. CheckStatus derives the state from the content itself, and
 * most editing and signing methods refuse Crypted or Compressed containers, so DecryptContainer or
 * Decompress must run first. Signing uses FirmaXadesNet XAdES services, and encryption wraps one
 * AES key per recipient certificate with XML Encryption.
 */
using FirmaXadesNet;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Signature.Parameters;
using Sgml;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using Reference = System.Security.Cryptography.Xml.Reference;

namespace ZALREREN
{
    /// <summary>
    /// All members are static and every container lives in the single store field cs. Every caller
    /// in the process therefore works on the same set of containers until DeleteContainer or
    /// ClearAll removes them. Public methods follow one pattern: they check their arguments, gate
    /// on CheckStatus, decode the Base64 names, then edit the stored text.
    /// </summary>
    public static class ZalreRen
    {
        /// <summary>
        /// Структура свойств диалогового окна
        /// </summary>
        public struct dlgOptions
        {
            /// <summary>
            /// Describes a file dialog by value. Xml2Struct fills these fields from XML elements of
            /// the same names and DlgStruct2Xml writes them back, so adding or renaming a field
            /// means changing both element lists.
            /// </summary>
            public string Type;
            public string Title;
            public string Filter;
            /// <summary>
            /// FilterIndex travels as decimal text and is parsed with Convert.ToInt32 in
            /// Xml2Struct, so a non-numeric value throws there.
            /// </summary>
            public int FilterIndex;
            public string InitDir;
            /// <summary>
            /// Multy and the other bool fields survive a round trip only as the exact text "True"
            /// or "False" that bool.ToString writes. Xml2Struct maps anything other than "True",
            /// including lowercase "true", to false.
            /// </summary>
            public bool Multy;
            public bool RestoreDir;
            public bool CheckFileExist;
            public bool CheckPathExist;
            public string DefaultExt;
            public string FileName;
            /// <summary>
            /// BinaryFile is carried like the other flags. In this class it is read and written
            /// only by the two XML conversion methods.
            /// </summary>
            public bool BinaryFile;

            /// <summary>
            /// Positional constructor that copies the twelve arguments into the fields in
            /// declaration order. Xml2Struct uses an object initializer instead, so a new field has
            /// to be added in both places.
            /// </summary>
            public dlgOptions(string mType, string mTitle, string mFilter, int mFilterIndex, string mInitDir, bool mMulty, bool mRestoreDir, bool mCheckFileExist, bool mCheckPathExist, string mDefaultExt, string mFileName, bool mBinaryFile)
            {
                this.Type = mType;
                this.Title = mTitle;
                this.Filter = mFilter;
                this.FilterIndex = mFilterIndex;
                this.InitDir = mInitDir;
                this.Multy = mMulty;
                this.RestoreDir = mRestoreDir;
                this.CheckFileExist = mCheckFileExist;
                this.CheckPathExist = mCheckPathExist;
                this.DefaultExt = mDefaultExt;
                this.FileName = mFileName;
                this.BinaryFile = mBinaryFile;
            }
        }

        /// <summary>
        /// Структура свойств диалогового окна
        /// </summary>
        public struct certOptions
        {
            /// <summary>
            /// Shaped like the arguments of the store-based signing, removal and encryption
            /// methods. There, storeLocation is compared with "CurrentUser" and any other text
            /// selects LocalMachine, while storeName is passed through to X509Store as a name.
            /// </summary>
            public string storeLocation;
            public string storeName;
            /// <summary>
            /// flag and multy are the integers those methods cast to OpenFlags and
            /// X509SelectionFlag, for example 0 for a read-only store and 0 for single selection.
            /// Xml2CertStruct parses both with Convert.ToInt32.
            /// </summary>
            public int flag;
            public int multy;
            /// <summary>
            /// Copies the four arguments in order. Xml2CertStruct builds the struct through an
            /// initializer rather than through this constructor.
            /// </summary>
            public certOptions(string mStoreLocation, string mStoreName, int mFlag, int mMulty)
            {
                this.storeLocation = mStoreLocation;
                this.storeName = mStoreName;
                this.flag = mFlag;
                this.multy = mMulty;
            }
        }

        /// <summary>
        /// Контейнер документов
        /// </summary>
        public static ZenrivikCntStore cs = new ZenrivikCntStore();

        /// <summary>
        /// Метод, создающий пустой контейнер документов.
        /// В случае ошибки возвращает Base64 строковое представление объекта ошибки, начинающейся с "Ошибка.".
        /// </summary>
        /// <returns>
        /// Base64 строковое представление имени контейнера
        /// </returns>
        public static string CreateContainer()
        {
            // The empty string is only a placeholder. Success replaces it with the Base64 name,
            // and any exception returns early with an error string.
            var result = "";
            try
            {
                // The blank template from resources is parsed before it is stored. A malformed
                // template therefore fails here with an error string instead of putting unreadable
                // data into the store.
                var blank = new XmlDocument();
                // Whitespace is preserved on every load in this class, so re-serializing through
                // OuterXml keeps the template's text nodes as they were. Later edits and
                // signatures then work on the same text the template had.
                blank.PreserveWhitespace = true;
                blank.LoadXml(Properties.Resources.blank);

                // A fresh GUID is the store key. Its lowercase, hyphenated string form is also
                // what the caller gets back, wrapped in Base64.
                var name = Guid.NewGuid().ToString();
                var name64 = ConvertToBase64String(name);

                // The GUID doubles as the path value, and the stored text is the template
                // re-serialized from the parsed document. The status is set to Clean directly
                // rather than through CheckStatus.
                cs.AddCnt(new ZenrivikContainer(name, name64, name, blank.OuterXml, DateTime.Now, CntStat.Clean));

                result = name64;
            }
            catch (Exception er)
            {
                // Any exception in the steps above comes back as the Base64 error string. Nothing
                // is thrown to the caller.
                return FormatErrorMessage(er.Message);
            }
            return result;
        }


        /// <summary>
        /// Добавить контейнер документов из файла.
        /// При удачном завершении возвращает Base64 строковое представление имени (GUID) контейнера.
        /// В случае ошибки возвращает Base64 строковое представление объекта ошибки, начинающейся с "Ошибка.".
        /// </summary>
        /// <param name="cntPath">
        /// Путь к файлу контейнера документов
        /// </param>
        /// <returns>
        /// Base64 строковое представление имени (GUID) контейнера
        /// </returns>
        public static string LoadContainer(string cntPath)
        {
            var result = "";
            // Only the empty string is rejected up front. Other bad paths fail inside the try when
            // the file is read, and come back as an error string.
            if (cntPath == "")
                return FormatErrorMessage("Не указан путь к контейнеру документов.");

            try
            {
                // The key comes from the bare file name. For a file named <guid>.edoc the key is
                // the <guid> part, while the file name with its extension is kept separately as
                // the path.
                var name = Path.GetFileNameWithoutExtension(cntPath);
                if (name != null)
                {
                    // A name already in the store is not loaded twice. The call returns the Base64
                    // of the fixed text "98989898" instead of a name or an error. Callers must
                    // test for that value before using the result as a container name.
                    if (cs.GetCnt(name) != null)
                        return ConvertToBase64String("98989898");
                    else
                    {
                        // A name that is not a GUID, such as "report" from report.xml, is replaced
                        // by a new GUID, so every key keeps the GUID form. The duplicate check
                        // above is done with the original name, not with the replacement.
                        if (!IsGuid(name))
                        {
                            name = Guid.NewGuid().ToString();
                        }
                    }
                }

                // Encoded after the possible replacement, so the returned name always equals the
                // stored key.
                var name64 = ConvertToBase64String(name);

                // The file is read as text. It must be either the XML itself or the Base64 text of
                // a compressed container, as Compress writes it.
                var cntData64 = File.ReadAllText(cntPath);
                var status = CntStat.NotDefined;

                // An XML declaration, or one written as "<!--?xml", marks XML. Anything else goes
                // to the Base64 branch, so content without a declaration is never parsed as XML
                // here.
                if (cntData64.Contains("<?xml") || cntData64.Contains("<!--?xml"))
                {
                    var xDoc = new XmlDocument();
                    xDoc.PreserveWhitespace = true;
                    xDoc.LoadXml(cntData64);

                    // The checks run in a fixed order, so a container with both a signature and
                    // attachments counts as Signed. When an element is missing, the
                    // null-conditional yields null, the comparison is false and the next check
                    // runs. Only elements whose qualified name is exactly "ds:Signature" count as
                    // signatures. Unlike CheckStatus, a document must also hold a non-empty e-doc
                    // element, or it is rejected.
                    if (xDoc.GetElementsByTagName("ds:Signature")[0]?.ChildNodes.Count > 0)
                        status = CntStat.Signed;
                    else if (xDoc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                        status = CntStat.Filled;
                    else if (xDoc.GetElementsByTagName("EncryptedData")[0]?.ChildNodes.Count > 0)
                        status = CntStat.Crypted;
                    else if (xDoc.GetElementsByTagName("e-doc")[0]?.ChildNodes.Count > 0)
                        status = CntStat.Clean;
                    else
                        status = CntStat.NotDefined;
                }
                else
                {
                    // Non-XML content must be valid Base64. Otherwise FromBase64String throws and
                    // the caller gets an error string.
                    var data = Convert.FromBase64String(cntData64);
                    var x = new byte[2];
                    using (var stream = new MemoryStream(data))
                    {
                        stream.Position = 0;
                        // Reads at most two bytes. A file that decodes to no bytes leaves the
                        // status NotDefined and is rejected below.
                        int to_read = stream.Read(x, 0, 2);
                        if (to_read > 0)
                        {
                            // The two leading bytes, decoded with UTF7, are compared with the
                            // two-character string for the GZip signature. GZipStream output, as
                            // written by Compress, begins with that signature. Any other start
                            // leaves the data unrecognized.
                            if (Encoding.UTF7.GetString(x) == "\u001F\u008B")
                                status = CntStat.Compressed;
                            else
                                status = CntStat.NotDefined;
                        }
                    }
                }

                // Unrecognized content is turned into an exception, so the shared catch formats
                // its message as the error result.
                if (status == CntStat.NotDefined)
                    throw new Exception("Файл не является электронным документом.");

                // InnerData is the file text as read: XML stays XML and a compressed container
                // stays Base64 text, the form Decompress expects. The path keeps the file name
                // with its extension.
                cs.AddCnt(new ZenrivikContainer(name, name64, Path.GetFileName(cntPath), cntData64, DateTime.Now, status));

                result = name64;
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Добавить контейнер документов из Base64 строкового представления данных.
        /// При удачном завершении возвращает Base64 строковое представление имени (GUID) контейнера.
        /// В случае ошибки возвращает Base64 строковое представление объекта ошибки, начинающейся с "Ошибка.".
        /// </summary>
        /// <param name="cntData64">
        /// Base64 строковое представление данных контейнера документов
        /// </param>
        /// <returns>
        /// Base64 строковое представление имени (GUID) контейнера
        /// </returns>
        public static string UploadContainer(string cntData64, string cntName64 = null)
        {
            var result = "";
            // Only an empty string is rejected here. A null cntData64 passes this check, decodes
            // to an empty string below and then fails in Convert.FromBase64String, which returns
            // an error.
            if (cntData64 == "")
                return FormatErrorMessage("Нет данных контейнера.");

            try
            {
                string name;
                string path;
                // An optional caller name is decoded and kept as the path, even when a new GUID
                // replaces it as the key. GetContainers then lists the caller's name as the path.
                if (cntName64 != null)
                {
                    name = ConvertFromBase64String(cntName64);
                    path = name;
                    // Same duplicate rule as LoadContainer: an existing key returns the Base64 of
                    // "98989898" rather than an error.
                    if (cs.GetCnt(name) != null)
                        return ConvertToBase64String("98989898");
                    else
                    {
                        // A non-GUID name gets a new GUID key and cntName64 is re-encoded, so the
                        // value returned below is the new key, not the name the caller sent.
                        if (!IsGuid(name))
                        {
                            name = Guid.NewGuid().ToString();
                            cntName64 = ConvertToBase64String(name);
                        }
                    }
                }
                else
                {
                    // Without a name, one GUID serves as both key and path.
                    name = Guid.NewGuid().ToString();
                    cntName64 = ConvertToBase64String(name);
                    path = name;
                }

                // Decoded as UTF-8. Input that is not Base64 decodes to the empty string here;
                // that string holds no declaration, so it falls into the branch below, where
                // decoding throws.
                var cntData = ConvertFromBase64String(cntData64);
                
                var status = CntStat.NotDefined;
                
                if (cntData.Contains("<?xml") || cntData.Contains("<!--?xml"))
                {
                    var xDoc = new XmlDocument();
                    xDoc.PreserveWhitespace = true;
                    // LoadXml throws on malformed XML, which ends the call with an error before
                    // anything is stored.
                    xDoc.LoadXml(cntData);

                    // Same ordered status rules as in LoadContainer: a signature beats
                    // attachments, attachments beat encryption, and an XML container needs a
                    // non-empty e-doc to be accepted.
                    if (xDoc.GetElementsByTagName("ds:Signature")[0]?.ChildNodes.Count > 0)
                        status = CntStat.Signed;
                    else if (xDoc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                        status = CntStat.Filled;
                    else if (xDoc.GetElementsByTagName("EncryptedData")[0]?.ChildNodes.Count > 0)
                        status = CntStat.Crypted;
                    else if (xDoc.GetElementsByTagName("e-doc")[0]?.ChildNodes.Count > 0)
                        status = CntStat.Clean;
                    else
                        status = CntStat.NotDefined;
                }
                else
                {
                    // For compressed data it is the outer Base64 layer that holds the GZip bytes.
                    // The original argument is therefore decoded again here, instead of the UTF-8
                    // text produced above.
                    var data = Convert.FromBase64String(cntData64);
                    var x = new byte[2];
                    using (var stream = new MemoryStream(data))
                    {
                        stream.Position = 0;
                        int to_read = stream.Read(x, 0, 2);
                        if (to_read > 0)
                        {
                            if (Encoding.UTF7.GetString(x) == "\u001F\u008B")
                                status = CntStat.Compressed;
                            else
                                status = CntStat.NotDefined;
                        }
                    }
                }

                if (status == CntStat.NotDefined)
                    throw new Exception("Файл не является электронным документом.");

                // Compressed containers keep the Base64 text, the form that Compress writes and
                // Decompress reads. Every other status stores the decoded XML text.
                if (status == CntStat.Compressed)
                    cs.AddCnt(new ZenrivikContainer(name, cntName64, path, cntData64, DateTime.Now, status));
                else
                    cs.AddCnt(new ZenrivikContainer(name, cntName64, path, cntData, DateTime.Now, status));

                // Returns either the caller's Base64 name or the Base64 of the new GUID, whichever
                // became the key.
                result = cntName64;
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить список контейнеров документов.
        /// Возвращает Base64 строковое представление.
        /// </summary>
        /// <returns></returns>
        public static string GetContainers()
        {
            var result = "";
            try
            {
                // Builds the listing by concatenation, one <cnt> element per stored container with
                // name, path and status attributes. With an empty store the result is the Base64
                // of "<root></root>", not an empty string.
                var xmlData = "<root>";
                foreach (var container in cs.GetAll())
                {
                    // status is the enum member name, such as "Signed". name is the plain key, not
                    // its Base64 form, so callers must encode it before passing it back to other
                    // methods.
                    xmlData += "<cnt name='" + container.Name + "' path='" + container.Path + "' status='" + container.Status.ToString() + "' />";
                }
                xmlData += "</root>";

                // The whole listing is encoded once; callers decode it and parse the XML.
                result = ConvertToBase64String(xmlData);
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Метод удаляет контейнер документов.
        /// В случае возникновения ошибок возвращает Base64 строковое представление объекта ошибки, начинающейся с "Ошибка.".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки, начинающейся с "Ошибка.".
        /// В случае успеха в результате передается "OK".
        /// </returns>
        public static string DeleteContainer(string cntName64)
        {
            var result = "";
            // Rejects an empty name and the literal text "undefined". Any other value is handed to
            // the store, including invalid Base64, which decodes to an empty key.
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var cntName = ConvertFromBase64String(cntName64);

                // What happens for a key that is not in the store depends on RemoveCnt. This
                // method reports OK whenever that call returns without throwing.
                cs.RemoveCnt(cntName);

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Метод принимает идентификатор контейнера документов и
        /// возвращает Base64 строковое представление внутреннего содержимого этого контейнера или объект ошибки, начинающейся с "Ошибка."
        /// </summary>
        /// <param name="cntName64">
        /// Базовое64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление внутреннего содержимого контейнера документов или
        /// Base64 строковое представление объекта ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetContainerContent(string cntName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var cntName = ConvertFromBase64String(cntName64);

                var cntFromStorage = cs.GetCnt(cntName);
                // Unlike most methods, this one looks the container up before calling CheckStatus,
                // so a missing key gives a readable "not found" error.
                if (cntFromStorage == null)
                    return FormatErrorMessage("Контейнер документов не найден.");

                // Compressed InnerData is already Base64 of the GZip bytes and is returned as it
                // is; XML content is encoded here. Either way the caller receives exactly one
                // Base64 layer to decode.
                if (cntFromStorage.Status == CntStat.Compressed)
                    result = cntFromStorage.InnerData;
                else
                    result = ConvertToBase64String(cntFromStorage.InnerData);
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }
        #region DocumentInfo
        /// <summary>
        /// Задать свойства документа.
        /// При удачном завершении возвращает Base64 строку "OK", в случае ошибки возвращает Base64 представление объекта ошибки.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="docInfo64">
        /// XML-представление свойств документов, закодированное в Base64 формат.
        /// </param>
        /// <returns>
        /// Base64 строковое представление ответа с ошибкой или "OK"
        /// </returns>
        public static string SetDocumentInfo(string cntName64, string docInfo64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (docInfo64 == "")
                return FormatErrorMessage("Не указаны параметры контейнера документов.");
            try
            {
                // CheckStatus decodes the name and reads the stored content, and a missing
                // container makes it throw into the catch. For Crypted or Compressed containers
                // nothing is changed, yet the method still reports OK.
                var status = CheckStatus(cntName64);
                if (status != CntStat.Crypted && status != CntStat.Compressed)
                {
                    var docInfo = ConvertFromBase64String(docInfo64);
                    var cntName = ConvertFromBase64String(cntName64);

                    var cnt = cs.GetCnt(cntName);

                    var doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(cnt.InnerData);
                    // The info block goes into the first element named "container".
                    var xml_doc = doc.GetElementsByTagName("container")[0];

                    // Any previous info block is dropped first, so repeated calls replace it
                    // instead of stacking copies. RemoveChild requires that block to be a direct
                    // child of the container element; otherwise it throws and the call ends with
                    // an error.
                    if (doc.GetElementsByTagName("info").Count > 0)
                        xml_doc.RemoveChild(doc.GetElementsByTagName("info")[0]);

                    // The caller's XML becomes a fragment, so it may hold several sibling elements
                    // but must be well-formed. An XmlException ends the call with an error and
                    // leaves the stored content unchanged.
                    XmlDocumentFragment xfrag = doc.CreateDocumentFragment();
                    xfrag.InnerXml = docInfo;

                    // The fragment lands right after the first e-doc element, which must then be a
                    // direct child of the container. With no e-doc at all, InsertAfter receives
                    // null and puts the fragment first among the container's children.
                    xml_doc.InsertAfter(xfrag, doc.GetElementsByTagName("e-doc")[0]);

                    // Written back only after every step above succeeded, so a failure leaves the
                    // stored content as it was.
                    cnt.InnerData = doc.OuterXml;
                }

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить свойства документа.
        /// При удачном завершении возвращает XML-представление свойств документов, закодированное в Base64 формат.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление свойств документа или Base64 представление объекта ошибки, начинающейся с "Ошибка.".
        /// </returns>
        public static string GetDocumentInfo(string cntName64)
        {

            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                // For Crypted or Compressed containers the result stays empty. That is the same
                // value returned when no info block exists, so an empty string does not tell the
                // caller which case applied.
                var status = CheckStatus(cntName64);
                if (status != CntStat.Crypted && status != CntStat.Compressed)
                {
                    var cntName = ConvertFromBase64String(cntName64);

                    var cnt = cs.GetCnt(cntName);
                    var doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(cnt.InnerData);

                    // Only the first info element is returned, tags included, as the Base64 of its
                    // OuterXml.
                    if (doc.GetElementsByTagName("info").Count > 0)
                        result = ConvertToBase64String(doc.GetElementsByTagName("info")[0].OuterXml);
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Задать свойство документа.
        /// При удачном завершении возвращает Base64 строку "OK", в случае ошибки возвращает Base64 представление объекта ошибки.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="parName64">
        /// Параметр, который требуется задать, закодированный в Base64 формат.
        /// PARNAME - наименование параметра
        ///  - &apos;type&apos; текстовое наименование вида документа
        ///  - &apos;number&apos; номер документа
        ///  - &apos;date&apos; дата создания документа
        ///  - &apos;container/header&apos; шапка документа
        ///  - &apos;container/content&apos; содержимое документа
        ///  - &apos;container/implementation/post&apos; должность подписанта
        ///  - &apos;container/implementation/fio&apos; ФИО подписанта
        ///  - &apos;container/version&apos; версия формы
        /// </param>
        /// <param name="parValue64">
        /// Значение, которое требуется задать, закодированное в Base64 формат.
        /// ПАРАМЕТР - значение параметра
        ///  - для &apos;type&apos; - произвольная строка
        ///  - для &apos;number&apos; - произвольная строка
        ///  - для &apos;date&apos; - дата в формате ISO8601 (например, '2019-06-28T07:19:50.707Z')
        ///  - для &apos;container/header&apos; - строка шапки документа
        ///  - для &apos;container/content&apos; - строка содержимого документа. Допустим HTML
        ///  - для &apos;container/implementation/post&apos; - строка должности
        ///  - для &apos;container/implementation/fio&apos; - строка ФИО
        ///  - для &apos;container/version&apos; - строка версии формы
        /// </param>
        /// <returns>
        /// Base64 строковое представление ответа с ошибкой или "OK"
        /// </returns>
        public static string SetDocInfoParameter(string cntName64, string parName64, string parValue64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            // Only an empty parameter name is rejected here; the value is allowed to be empty.
            if (parName64 == "")
                return FormatErrorMessage("Не указан параметр.");
            try
            {
                var status = CheckStatus(cntName64);
                // Unlike SetDocumentInfo, a blocked status here returns an error instead of a
                // silent OK.
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var parName = ConvertFromBase64String(parName64);

                // An empty value clears the target element. A null value passes this check, fails
                // inside ConvertFromBase64String and also becomes the empty string, with the same
                // effect.
                var parValue = "";
                if (parValue64 != "")
                    parValue = ConvertFromBase64String(parValue64);

                var cnt = cs.GetCnt(cntName);

                var doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.LoadXml(cnt.InnerData);

                // Without any container element the result stays the empty string, rather than an
                // error or OK.
                if (doc.GetElementsByTagName("container")[0] != null)
                {
                    // The elements live in the XHTML namespace, and XPath 1.0 cannot match a
                    // default namespace without a prefix. "xn" is therefore bound to that
                    // namespace for the query.
                    var nsmgr = new XmlNamespaceManager(doc.NameTable);
                    nsmgr.AddNamespace("xn", "http://www.w3.org/1999/xhtml");

                    // Every segment of the name gets the prefix. "type" becomes
                    // //xn:container/xn:type, and "container/header" becomes
                    // //xn:container/xn:container/xn:header, which matches a header only inside a
                    // container nested in another container. The first match in document order is
                    // used.
                    var el = doc.SelectSingleNode("//xn:container/xn:" + parName.Replace("/", "/xn:"), nsmgr);
                    if (el != null)
                    {
                        // header and content, compared after "container/" is removed, go through
                        // TextValidating so loosely written HTML is normalized first. Other
                        // parameters are set verbatim. Both branches assign InnerXml, so the value
                        // is parsed as markup: text such as "A & B" throws and returns an error,
                        // while "A &amp; B" is accepted.
                        if (parName.Replace("container/", "") == "header" | parName.Replace("container/", "") == "content")
                            el.InnerXml = TextValidating(parValue);
                        else
                            el.InnerXml = parValue;

                        // The store is updated only when the element was found and set.
                        cnt.InnerData = doc.OuterXml;
                        result = ConvertToBase64String("OK");
                    }
                    else
                        result = FormatErrorMessage("Параметр не найден.");
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить значение параметра.
        /// При удачном завершении возвращает XML-представление свойств документов, закодированное в Base64 формат.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="parName64">
        /// Параметр, который требуется вернуть, закодированный в Base64 формат.
        /// PARNAME - наименование параметра
        ///  - &apos;type&apos; текстовое наименование вида документа
        ///  - &apos;number&apos; номер документа
        ///  - &apos;date&apos; дата создания документа
        ///  - &apos;container/header&apos; шапка документа
        ///  - &apos;container/content&apos; содержимое документа
        ///  - &apos;container/implementation/post&apos; должность подписанта
        ///  - &apos;container/implementation/fio&apos; ФИО подписанта
        ///  - &apos;container/version&apos; версия формы
        /// </param>
        /// <returns>
        /// Значение параметра, закодированное в Base64 формат или Base64 представление объекта ошибки, начинающейся с "Ошибка.".
        /// </returns>
        public static string GetDocInfoParameterValue(string cntName64, string parName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (parName64 == "")
                return FormatErrorMessage("Не указан параметр.");
            try
            {
                // Blocked states return an error, as in the setter.
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var parName = ConvertFromBase64String(parName64);

                var cnt = cs.GetCnt(cntName);

                var doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.LoadXml(cnt.InnerData);

                if (doc.GetElementsByTagName("container")[0] != null)
                {
                    var nsmgr = new XmlNamespaceManager(doc.NameTable);
                    nsmgr.AddNamespace("xn", "http://www.w3.org/1999/xhtml");

                    // Built the same way as in SetDocInfoParameter, so the same names address the
                    // same elements.
                    var el = doc.SelectSingleNode("//xn:container/xn:" + parName.Replace("/", "/xn:"), nsmgr);
                    // Returns the element's InnerXml, so markup inside header or content comes
                    // back with its tags. A missing element gives an error, and a container with
                    // no container element gives the empty string.
                    if (el != null)
                        result = ConvertToBase64String(el.InnerXml);
                    else
                        result = FormatErrorMessage("Параметр не найден.");
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Задать логотип
        /// При удачном завершении возвращает Base64 строку "OK", в случае ошибки возвращает Base64 представление объекта ошибки.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="logo_image64">
        /// Содержимое картинки в формате PNG, закодированное в Base64 формат.
        /// </param>
        /// <returns>
        /// Base64 строковое представление ответа с ошибкой или "OK"
        /// </returns>
        public static string SetDocInfoLogo(string cntName64, string logo_image64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (logo_image64 == "")
                return FormatErrorMessage("Не задано изображение логотипа.");

            try
            {
                // Logo changes are refused for encrypted or compressed content, since the style
                // text would not be readable.
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                // The logo is swapped by plain string search in the stored text, not through the
                // XML parser.
                var input = cnt.InnerData;

                // Finds the first "<style". A match at position 0 is treated like no match. When
                // nothing is found, the content is left alone and OK is still returned.
                var pos = input.IndexOf("<style");
                if (pos > 0)
                {
                    // The first "background:" after the style start marks the rule to replace.
                    var pos2 = input.IndexOf("background:", pos);
                    if (pos2 > 0)
                    {
                        // The old rule runs from "background:" through the first following ");"
                        // inclusive; the +2 keeps those two characters inside the cut.
                        var pos3 = input.IndexOf(");", pos2) + 2;
                        if (pos3 > 0)
                        {
                            // For a style holding background:url(old.png); the extracted text is
                            // exactly that, closing parenthesis and semicolon included.
                            var logo_text = input.Substring(pos2, pos3 - pos2);
                            if (!string.IsNullOrEmpty(logo_text))
                            {
                                // String.Replace swaps every occurrence of that exact text
                                // anywhere in the content. The new rule embeds the caller's Base64
                                // PNG unchanged as background:url(Data:image/png;base64,<logo>);.
                                input = input.Replace(logo_text, "background:url(Data:image/png;base64," + logo_image64 + ");");

                                cnt.InnerData = input;
                            }
                        }
                    }
                }

                // OK is returned whether or not a replacement took place.
                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Добавить подписанта в контейнер документов.
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="position64">
        /// Base64 строковое представление должности лица
        /// </param>
        /// <param name="fio64">
        /// Base64 строковое представление ФИО лица
        /// </param>
        /// <returns>
        /// Base64 строковое представление ответа с ошибкой или "OK"
        /// </returns>
        public static string AddSigner(string cntName64, string position64, string fio64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            // Position and name must both be given, and so must the container.
            if (position64 == "")
                return FormatErrorMessage("Не указана должность лица.");
            if (fio64 == "")
                return FormatErrorMessage("Не указано ФИО лица.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var position = ConvertFromBase64String(position64);
                // Carriage returns, line feeds and tabs are stripped from the name only, so a
                // multi-line name becomes one line. The position text is kept exactly as sent.
                var fio = ConvertFromBase64String(fio64).Replace("\r", "").Replace("\n", "").Replace("\t", "");

                var cnt = cs.GetCnt(cntName);

                var doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.LoadXml(cnt.InnerData);
                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("xn", "http://www.w3.org/1999/xhtml");

                // Only the first existing block under a container is removed, so a call replaces
                // the current signer instead of adding another. The lookup needs the xn prefix
                // because the block is in the XHTML namespace.
                var el = (XmlElement)doc.SelectSingleNode("//xn:container/xn:signaturestextinfo", nsmgr);
                if (el != null)
                {
                    el.ParentNode.RemoveChild(el);
                }
                // The new elements are created in the XHTML namespace, so the prefixed XPath
                // lookups in this class can find them later.
                el = doc.CreateElement("signaturestextinfo", "http://www.w3.org/1999/xhtml");
                var post = doc.CreateElement("post", "http://www.w3.org/1999/xhtml");
                var el_fio = doc.CreateElement("fio", "http://www.w3.org/1999/xhtml");
                // InnerText escapes markup characters, so a position such as "R&D" is stored as
                // text instead of being parsed as XML.
                post.InnerText = position;
                el_fio.InnerText = fio;
                el.AppendChild(post);
                el.AppendChild(el_fio);

                // The block is placed directly before the first executor element, as its sibling.
                // Without an executor element, dest is null and the call ends with an error.
                var dest = doc.GetElementsByTagName("executor")[0];
                dest.ParentNode.InsertBefore(el, dest);

                // A signer block touches none of the elements CheckStatus inspects. Recomputing
                // here, before the new content is stored, therefore gives the same value it would
                // give after.
                cnt.Status = CheckStatus(cntName64);
                cnt.InnerData = doc.OuterXml;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Удалить подписанта из контейнера документов.
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="index">
        /// Порядковый номер подписанта в XML-документе для удаления
        /// </param>
        /// <returns>
        /// Base64 строковое представление ответа с ошибкой или "OK"
        /// </returns>
        public static string RemoveSigner(string cntName64, int index)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);
                // The list is in document order, and index is zero-based over every
                // signaturestextinfo element wherever it sits.
                var collection = xDoc.GetElementsByTagName("signaturestextinfo");
                // The block must be a direct child of the first container element. AddSigner meets
                // this when executor sits directly in that container. An index past the end makes
                // the list return null, the removal then throws, and an error is returned.
                xDoc.GetElementsByTagName("container")[0].RemoveChild(collection[index]);

                // Removing a signer changes no status marker, so the recomputed status equals the
                // previous one.
                cnt.Status = CheckStatus(cntName64);
                cnt.InnerData = xDoc.OuterXml;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Удалить всех подписантов из контейнера документов.
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление ответа с ошибкой или "OK"
        /// </returns>
        public static string RemoveSigners(string cntName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);
                // GetElementsByTagName returns a live list that shrinks as nodes are removed, so
                // the loop walks backwards. With three blocks it removes index 2, then 1, then 0,
                // and none is skipped.
                var collection = xDoc.GetElementsByTagName("signaturestextinfo");
                for (int i = collection.Count - 1; i > -1; i--)
                {
                    // Each block must be a direct child of the first container, as in
                    // RemoveSigner; otherwise RemoveChild throws and nothing is stored.
                    xDoc.GetElementsByTagName("container")[0].RemoveChild(collection[i]);
                }

                // Status is recomputed from the stored content, which signer blocks do not affect.
                cnt.Status = CheckStatus(cntName64);
                cnt.InnerData = xDoc.OuterXml;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить список подписантов в контейнере документов.
        /// При удачном завершении возвращает Base64 строку "OK", в случае ошибки возвращает Base64 представление объекта ошибки.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление списка лиц с ошибкой или "OK"
        /// </returns>
        public static string GetSigners(string cntName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument { PreserveWhitespace = true };
                xDoc.LoadXml(cnt.InnerData);
                string builder = "";
                XmlNodeList collection = xDoc.GetElementsByTagName("signaturestextinfo");
                // GetElementsByTagName returns a list, never null, so the root is always written.
                // With no signer blocks the result is the Base64 of "<root></root>".
                if (collection != null)
                {

                    builder = "<root>";
                    for (int j = 0; j < collection.Count; j++)
                    {
                        // post and fio are read by position, as the first and second child nodes,
                        // which is how AddSigner builds the block. Such a block must therefore
                        // have no text nodes before or between those two elements. Values are
                        // copied as plain text between fixed tags.
                        builder += "<signaturestextinfo>" +
                            "<post>" + collection[j].ChildNodes[0].InnerText + "</post>" +
                            "<fio>" + collection[j].ChildNodes[1].InnerText + "</fio>" +
                            "</signaturestextinfo>";
                    }
                    builder += "</root>";
                }

                // Assigns the recomputed status but leaves InnerData untouched; the call only
                // reads.
                cnt.Status = CheckStatus(cntName64);

                result = ConvertToBase64String(builder);
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Добавить получателя в контейнер документов.
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="org64">
        /// Base64 строковое представление наименования организации
        /// </param>
        /// <param name="branch64">
        /// Base64 строковое представление структурного подразделения
        /// </param>
        /// <param name="pos64">
        /// Base64 строковое представление должности
        /// </param>
        /// <param name="fio64">
        /// Base64 строковое представление ФИО
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается текст "OK"
        /// </returns>
        public static string AddRecipient(string cntName64, string org64, string branch64, string pos64, string fio64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            // Rejects the call only when all four parts are empty. Any single empty or null part
            // decodes to an empty string, and its element is still created, empty.
            if (org64 == "" && branch64 == "" && pos64 == "" && fio64 == "")
                return FormatErrorMessage("Не указаны данные получателя.");

            try
            {
                // Blocked states return an error before anything is decoded.
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var org = ConvertFromBase64String(org64);
                var branch = ConvertFromBase64String(branch64);
                var pos = ConvertFromBase64String(pos64);
                var fio = ConvertFromBase64String(fio64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                // Builds destination > legalentity > (nameorg, structuralsubdivision, post), with
                // fio as a sibling of legalentity, all in the XHTML namespace. GetRecipients reads
                // the parts back by element name.
                var destination = xDoc.CreateElement("destination", "http://www.w3.org/1999/xhtml");

                var org_name = xDoc.CreateElement("nameorg", "http://www.w3.org/1999/xhtml");
                // InnerText stores each part as text, with markup characters escaped.
                org_name.InnerText = org;

                var org_branch = xDoc.CreateElement("structuralsubdivision", "http://www.w3.org/1999/xhtml");
                org_branch.InnerText = branch;

                var emp_pos = xDoc.CreateElement("post", "http://www.w3.org/1999/xhtml");
                emp_pos.InnerText = pos;

                var legal_source = xDoc.CreateElement("legalentity", "http://www.w3.org/1999/xhtml");
                var emp_fio = xDoc.CreateElement("fio", "http://www.w3.org/1999/xhtml");
                emp_fio.InnerText = fio;

                legal_source.AppendChild(org_name);
                legal_source.AppendChild(org_branch);
                legal_source.AppendChild(emp_pos);

                destination.AppendChild(legal_source);
                destination.AppendChild(emp_fio);

                // Appended to the first destinations element with no surrounding whitespace. If
                // that element is missing, the indexer gives null and the call ends with an error.
                xDoc.GetElementsByTagName("destinations")[0].AppendChild(destination);
                // Status is not recomputed, since recipients affect no status marker.
                cnt.InnerData = xDoc.OuterXml;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Удалить получателя из контейнера документов.
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="index">
        /// Порядковый номер получателя в XML-документе для удаления
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается текст "OK"
        /// </returns>
        public static string RemoveRecipient(string cntName64, int index)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                // Only the first destinations element is used.
                var collection = xDoc.GetElementsByTagName("destinations");
                // index counts every child node, text nodes included, because whitespace is
                // preserved. In a list written as newline, destination, newline, destination,
                // newline, the second recipient is index 3. Recipients added by AddRecipient sit
                // next to each other with no text between, so there the index equals the
                // recipient's position.
                collection[0].RemoveChild(collection[0].ChildNodes[index]);
                // Status recomputation here reads the content before the removal is stored;
                // recipients do not affect it either way.
                cnt.Status = CheckStatus(cntName64);
                cnt.InnerData = xDoc.OuterXml;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Удалить всех получателей из контейнера документов.
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается текст "OK"
        /// </returns>
        public static string RemoveRecipients(string cntName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                // RemoveAll on an element drops its attributes as well as its children. The call
                // is skipped when the element is missing or already empty, and OK is returned in
                // every case.
                if (xDoc.GetElementsByTagName("destinations")[0]?.ChildNodes.Count > 0)
                    xDoc.GetElementsByTagName("destinations")[0].RemoveAll();

                cnt.InnerData = xDoc.OuterXml;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить список получателей в контейнере документов.
        /// При удачном завершении возвращает Base64 строку "OK", в случае ошибки возвращает Base64 представление объекта ошибки.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление списка лиц с ошибкой или "OK"
        /// </returns>
        public static string GetRecipients(string cntName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                var list = "";
                // Only the first destinations element is listed. Without one, the result is the
                // empty string rather than an empty root.
                if (xDoc.GetElementsByTagName("destinations").Count > 0)
                {
                    list = "<root>";
                    // Each child is cast to XmlElement, so the list must hold elements only. A
                    // whitespace text node between recipients makes the cast throw, and the call
                    // returns an error.
                    foreach (XmlElement child in xDoc.GetElementsByTagName("destinations")[0].ChildNodes)
                    {
                        // Lookups search all descendants, so nameorg, structuralsubdivision and
                        // post are found inside legalentity. A missing part yields null through
                        // the null-conditional and is written as empty. The output renames nameorg
                        // to org and structuralsubdivision to branch.
                        list += "<destination><org>" + child.GetElementsByTagName("nameorg")[0]?.InnerText +
                                "</org><branch>" + child.GetElementsByTagName("structuralsubdivision")[0]?.InnerText +
                                "</branch><post>" + child.GetElementsByTagName("post")[0]?.InnerText +
                                "</post><fio>" + child.GetElementsByTagName("fio")[0]?.InnerText + "</fio></destination>";
                    }
                    list += "</root>";
                }

                // Stores the re-serialized document back. The content is not edited by this
                // method.
                cnt.InnerData = xDoc.OuterXml;

                result = ConvertToBase64String(list);
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Добавить строку данных в контейнер документов
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="rawData64">
        /// Base64 представление строки данных
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается текст "OK"
        /// </returns>
        public static string AddRawData(string cntName64, string rawData64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (rawData64 == "")
                return FormatErrorMessage("Не указана строка данных.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                // The first raw_data element receives the caller's Base64 text unchanged as its
                // text content, so the data stays encoded inside the XML. A container without that
                // element ends the call with an error.
                var collection = xDoc.GetElementsByTagName("raw_data");
                collection[0].InnerText = rawData64;
                cnt.InnerData = xDoc.OuterXml;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить строку данных в контейнер документов
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// В случае успеха возвращается Base64 строковое представление строки данных,
        /// в противном случае возвращается Base64 строковое представление с объектом ошибки.
        /// </returns>
        public static string GetRawData(string cntName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument { PreserveWhitespace = true };
                xDoc.LoadXml(cnt.InnerData);

                var collection = xDoc.GetElementsByTagName("raw_data");
                // Returned without ConvertToBase64String. The caller gets back exactly the Base64
                // text that was passed to AddRawData, or an empty string after RemoveRawData.
                result = collection[0].InnerText;
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Удалить строку данных из контейнер документов
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается текст "OK"
        /// </returns>
        public static string RemoveRawData(string cntName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);
                var collection = xDoc.GetElementsByTagName("raw_data");
                // Only the text is cleared. The element stays, so a later AddRawData still finds
                // it.
                collection[0].InnerText = "";
                cnt.InnerData = xDoc.OuterXml;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }
        #endregion
        #region Attachments
        /// <summary>
        /// Добавить вложение в контейнер документов.
        /// При удачном завершении возвращает Base64 строковое представление имени созданного вложения, иначе возвращается Base64 
        /// строковое представление объекта ошибки, начинающейся с "Ошибка."
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="docPath">
        /// Путь к добавляемому вложению
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается Base64 строковое представление имени созданного вложения
        /// </returns>
        public static string AddDocument(string cntName64, string docPath)
        {
            var result = "";

            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (docPath == "")
                return FormatErrorMessage("Не указано имя вложения.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                // FileInfo is used only for the length. A missing file throws here and the call
                // returns an error.
                var fileInfo = new FileInfo(docPath);
                // Adds the current content's character count to the file's byte count and compares
                // the sum with 10240000. With 9,000,000 characters stored, a 1,300,000-byte file
                // gives 10,300,000 and is refused. A 1,000,000-byte file gives 10,000,000 and is
                // accepted.
                if (cnt.InnerData.Length + fileInfo.Length > 10240000)
                    return FormatErrorMessage("При добавлении этого документа общий размер контейнера превысит допустимое значение.\nРазмер контейнера должен быть не более 10 Мб.");

                // The whole file is read into memory before the duplicate check.
                var ftbin = File.ReadAllBytes(docPath);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                // Uniqueness is decided by file name alone, so C:\a\x.pdf and D:\b\x.pdf count as
                // the same attachment. The comparison is exact and case-sensitive.
                if (CheckDocumentExistance(xDoc, docPath))
                {
                    return FormatErrorMessage("В контейнере уже есть файл с таким именем.");
                }
                else
                {
                    var fileExt = Path.GetExtension(docPath);
                    var fileType = "";
                    var mimeType = "";
                    // mimeType stays empty when the extension is not listed in the mime resource.
                    // The data URL then starts with "data:;base64,".
                    GetMimeType(fileExt, out fileType, out mimeType);

                    // The whole file becomes a data URL of the form data:<mime>;base64,<bytes>.
                    // GetDocument later takes the part after the first comma, which is safe
                    // because Base64 text never contains a comma.
                    var href = "data:" + mimeType + ";base64," + Convert.ToBase64String(ftbin);

                    // Builds application > a, where a carries the download, href and size
                    // attributes and a name child, followed by an empty data element. The a
                    // element must stay the first child, because GetDocument, RemoveDocument and
                    // CheckDocumentExistance read ChildNodes[0].
                    var application = xDoc.CreateElement("application", "http://www.w3.org/1999/xhtml");

                    var link = xDoc.CreateElement("a", "http://www.w3.org/1999/xhtml");
                    var linkElement = xDoc.CreateElement("data", "http://www.w3.org/1999/xhtml");
                    var fileName = xDoc.CreateAttribute(@"download");
                    fileName.InnerText = Path.GetFileName(docPath);

                    var linkHref = xDoc.CreateAttribute(@"href");
                    linkHref.InnerText = href;
                    var attachement = xDoc.CreateAttribute(@"size");
                    // size holds the file's byte count, not the length of its Base64 text.
                    attachement.InnerText = ftbin.Length.ToString();
                    var name = xDoc.CreateElement("name", "http://www.w3.org/1999/xhtml");
                    name.InnerText = Path.GetFileName(docPath);

                    link.Attributes.Append(fileName);
                    link.Attributes.Append(linkHref);
                    link.Attributes.Append(attachement);
                    link.AppendChild(name);

                    application.AppendChild(link);
                    application.AppendChild(linkElement);

                    // Appended to the first applications element without whitespace, so entries
                    // follow each other directly. A container without that element ends the call
                    // with an error.
                    xDoc.GetElementsByTagName("applications")[0].AppendChild(application);

                    // CheckStatus reads the stored content, which at this point does not yet
                    // include the new attachment.
                    cnt.Status = CheckStatus(cntName64);
                    cnt.InnerData = xDoc.OuterXml;

                    // Returns the Base64 of the file name, the value GetDocument and
                    // RemoveDocument expect as docName64.
                    result = ConvertToBase64String(Path.GetFileName(docPath));
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Добавить вложение в контейнер документов.
        /// При удачном завершении возвращает Base64 строковое представление имени созданного вложения, иначе возвращается Base64 
        /// строковое представление объекта ошибки, начинающейся с "Ошибка."
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="docName64">
        /// Base64 строковое представление имени добавляемого вложения
        /// </param>
        /// <param name="docData64">
        /// Base64 строковое представление содержимого добавляемого вложения
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается Base64 строковое представление имени созданного вложения
        /// </returns>
        public static string AddDocument(string cntName64, string docName64, string docData64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            // docData64 is not checked here. An empty string decodes to zero bytes and gives an
            // empty attachment, while null or invalid Base64 throws below and returns an error.
            if (docName64 == "")
                return FormatErrorMessage("Не указано имя вложения.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                // The decoded name is written as given into download and name.
                // CheckDocumentExistance compares only its file-name part.
                var docName = ConvertFromBase64String(docName64);

                var cnt = cs.GetCnt(cntName);

                // The size check uses the decoded byte count, the same measure as the path
                // overload.
                var ftbinl = Convert.FromBase64String(docData64).Length;
                if (cnt.InnerData.Length + ftbinl > 10240000)
                    return FormatErrorMessage("При добавлении этого документа общий размер контейнера превысит допустимое значение.\nРазмер контейнера должен быть не более 10 Мб.");

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                if (CheckDocumentExistance(xDoc, docName))
                {
                    return FormatErrorMessage("В контейнере уже есть файл с таким именем.");
                }
                else
                {
                    var fileExt = Path.GetExtension(docName);
                    var fileType = "";
                    var mimeType = "";
                    GetMimeType(fileExt, out fileType, out mimeType);

                    // The caller's Base64 is embedded unchanged, with no decode and re-encode
                    // step.
                    var href = "data:" + mimeType + ";base64," + docData64;

                    var application = xDoc.CreateElement("application", "http://www.w3.org/1999/xhtml");

                    var link = xDoc.CreateElement("a", "http://www.w3.org/1999/xhtml");
                    var linkElement = xDoc.CreateElement("data", "http://www.w3.org/1999/xhtml");
                    var fileName = xDoc.CreateAttribute(@"download");
                    fileName.InnerText = docName;

                    var linkHref = xDoc.CreateAttribute(@"href");
                    linkHref.InnerText = href;
                    var attachement = xDoc.CreateAttribute(@"size");
                    // size is the decoded byte count, as in the path overload.
                    attachement.InnerText = ftbinl.ToString();
                    var name = xDoc.CreateElement("name", "http://www.w3.org/1999/xhtml");
                    name.InnerText = docName;

                    link.Attributes.Append(fileName);
                    link.Attributes.Append(linkHref);
                    link.Attributes.Append(attachement);
                    link.AppendChild(name);

                    application.AppendChild(link);
                    application.AppendChild(linkElement);

                    xDoc.GetElementsByTagName("applications")[0].AppendChild(application);

                    // Status is recomputed from the stored content, before the new attachment is
                    // written back.
                    cnt.Status = CheckStatus(cntName64);
                    cnt.InnerData = xDoc.OuterXml;

                    // возвращаем имя файла вложения в Base64 представлении
                    result = docName64;
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить содержимое вложения в контейнер документов.
        /// При удачном завершении возвращает Base64 строковое представление имени созданного вложения, иначе возвращается Base64 
        /// строковое представление объекта ошибки, начинающейся с "Ошибка."
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="docName64">
        /// Base64 строковое представление имени вложения
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается Base64 строковое представление содержимого вложения
        /// </returns>
        public static string GetDocument(string cntName64, string docName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (docName64 == "")
                return FormatErrorMessage("Не указано имя вложения.");

            try
            {
                // Blocked states are refused because the attachment list cannot be read from
                // encrypted or compressed text.
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var docName = ConvertFromBase64String(docName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                // With no applications element or no entries, the result stays the empty string.
                // That is also the value returned for a name that is not found.
                if (xDoc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                {
                    // The list is looked up again on each pass. The loop only reads, so the node
                    // positions do not change.
                    for (int i = 0; i < xDoc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                    {
                        var root = xDoc.GetElementsByTagName("applications")[0];

                        // Takes the first child of each entry, which AddDocument makes the a
                        // element. A text node directly inside applications has no children, so
                        // reaching one yields null here and the call ends with an error.
                        var node = root.ChildNodes[i].ChildNodes[0];
                        // Entries whose first child is whitespace text are skipped.
                        if (node.NodeType != XmlNodeType.Whitespace)
                        {
                            // Matches the download attribute exactly. There is no break, so if two
                            // entries carried the same name, the last one would win.
                            if (node.Attributes.GetNamedItem("download")?.InnerText == docName)
                            {
                                // Returns the payload after the first comma of the data URL. It is
                                // already Base64 of the file bytes, so the caller decodes once to
                                // get the file.
                                result = node.Attributes[@"href"].Value.Split(',')[1];
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Удалить вложение из контейнера документов.
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="docName64">
        /// Base64 строковое представление имени удаляемого вложения
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается текст "OK"
        /// </returns>
        public static string RemoveDocument(string cntName64, string docName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (docName64 == "")
                return FormatErrorMessage("Не указано имя вложения.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var docName = ConvertFromBase64String(docName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                if (xDoc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                {
                    for (int i = 0; i < xDoc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                    {
                        var root = xDoc.GetElementsByTagName("applications")[0];
                        // child is the whole entry, the node removed on a match.
                        var child = root.ChildNodes[i];

                        var node = root.ChildNodes[i].ChildNodes[0];
                        if (node.NodeType != XmlNodeType.Whitespace)
                        {
                            if (node.Attributes.GetNamedItem("download")?.InnerText == docName)
                            {
                                // Removes the matching entry; the add methods refuse duplicate
                                // names, so one entry per name is expected.
                                root.RemoveChild(child);
                            }
                        }
                    }
                }

                // Written back even when nothing matched, so an unknown name still returns OK.
                cnt.InnerData = xDoc.OuterXml;

                // GetDocCount re-reads the stored content, which is why InnerData must be assigned
                // first. It counts child nodes including text, so only an applications element
                // with no child nodes at all gives 0 and resets the stored status to Clean.
                // Otherwise the status is left as it was.
                if (Convert.ToInt32(ConvertFromBase64String(GetDocCount(cntName64))) == 0)
                    cnt.Status = CntStat.Clean;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Удалить все вложения из контейнера документов.
        /// При удачном завершении возвращает Base64 строковое представление "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// В случае возникновения ошибок возвращается Base64 строковое представление объекта ошибки,
        /// иначе возвращается текст "OK"
        /// </returns>
        public static string RemoveDocuments(string cntName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                // RemoveAll clears the entries and any attributes of applications. The element
                // itself stays, so AddDocument can append again.
                if (xDoc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    xDoc.GetElementsByTagName("applications")[0].RemoveAll();

                cnt.InnerData = xDoc.OuterXml;

                // After RemoveAll the count is 0, so the stored Status becomes Clean. Methods that
                // gate on CheckStatus still derive the state from the content itself.
                if (Convert.ToInt32(ConvertFromBase64String(GetDocCount(cntName64))) == 0)
                    cnt.Status = CntStat.Clean;

                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }
        #endregion
        #region Signature
        /// <summary>
        /// Поставить подпись.
        /// Возвращает Base64 строковое представление идентификатора созданной подписи в контейнере документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="storeLocation">
        /// Расположение хранилищ сертификатов:
        ///  - «CurrentUser» - Параметры пользователя
        ///  - «LocalMachine» - Параметры компьютера
        /// </param>
        /// <param name="storeName">
        /// Имя хранилища сертификатов. Возможные имена:
        ///  - «AddressBook»
        ///  - «AuthRoot»
        ///  - «CertificateAuthority»
        ///  - «Disallowed»
        ///  - «My»
        ///  - «Root»
        ///  - «TrustedPeople»
        ///  - «TrustedPublisher»
        /// </param>
        /// <param name="flags">
        /// Режим доступа к хранилищу через перечисление OpenFlags
        ///  - OpenFlags.ReadOnly (0)
        ///  - OpenFlags.ReadWrite (1)
        ///  - OpenFlags.MaxAllowed (3)
        ///  - OpenFlags.OpenExistingOnly (4)
        ///  - OpenFlags.IncludeArchived (8)
        /// </param>
        /// <param name="multy">
        /// Режим выбора одиночного/множественного сертификата из возможных:
        ///  - Одиночный сертификат - X509SelectionFlag.SingleSelection (0)
        ///  - Множественный сертификат - X509SelectionFlag.MultiSelection (1)
        /// </param>
        /// <param name="tsaService64">
        /// Base64 строковое представление адреса TSA службы
        /// </param>
        /// <returns>
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </returns>
        public static string SignDocument(string cntName64, string storeLocation, string storeName, int flags, int multy, string tsaService64 = null)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                // Signing needs readable XML, so encrypted or compressed containers are refused.
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                // Any text other than exactly "CurrentUser" selects LocalMachine, a misspelling
                // included.
                var storeLoc = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                var store = new X509Store(storeName, storeLoc);
                // flags and multy are cast without range checks, so they must be OpenFlags and
                // X509SelectionFlag values, such as 0 for ReadOnly and 0 for single selection.
                var storeFlags = (OpenFlags)flags;
                var selectFlags = (X509SelectionFlag)multy;

                store.Open(storeFlags);

                var filtered_certs = new X509Certificate2Collection();
                // Offers certificates that are time-valid now, match the NonRepudiation and
                // DigitalSignature key-usage filter and pass validation (the true argument). They
                // are sorted descending by the OID of the fifth extension when there are more than
                // four, else by friendly name, falling back to the simple subject name.
                var tmp_store = new X509Certificate2Collection(store.Certificates
                    .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                    .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true)
                    .Cast<X509Certificate2>()
                    .OrderByDescending(c => c.Extensions.Count > 4 ? c.Extensions[4].Oid.Value : (String.IsNullOrEmpty(c.FriendlyName) ? c.GetNameInfo(X509NameType.SimpleName, false) : c.FriendlyName))
                    .ToArray());
                foreach (X509Certificate2 cert in tmp_store)
                {
                    // Only certificates with a private key can sign, so the others are left out of
                    // the picker.
                    if (cert.HasPrivateKey) filtered_certs.Add(cert);
                }
                // Shows the system certificate picker. The call waits until the user closes it,
                // and cancelling gives an empty collection.
                var x509ColForSignature = X509Certificate2UI.SelectFromCollection(filtered_certs, "Выбор сертификата", "Выберите сертификат с личной подписью", selectFlags);
                store.Close();

                if (x509ColForSignature.Count == 0)
                {
                    return FormatErrorMessage("Сертификат подписи не выбран.");
                }
                else
                {
                    // Only the first selected certificate is used, even when multi-selection was
                    // allowed.
                    var signingCert = x509ColForSignature[0];
                    if (!signingCert.HasPrivateKey)
                    {
                        return FormatErrorMessage("Сертификат не содержит личный ключ для создания ЕЦП.");
                    }
                    else
                    {
                        // Compares local times; a certificate whose NotAfter has already passed is
                        // refused.
                        if (signingCert.NotAfter < DateTime.Now)
                        {
                            return FormatErrorMessage("Период действия сертификата истёк.");
                        }
                        else
                        {
                            // CheckCertificateLocal must accept the certificate and every element
                            // of its chain before anything is signed.
                            if (!CheckCertificateLocal(signingCert))
                            {
                                return FormatErrorMessage("Сертификат или цепочка доверенных сертификатов содержат ошибки.");
                            }
                            else
                            {
                                // Looked up only after all certificate checks, so a refused
                                // certificate never touches the store.
                                var cnt = cs.GetCnt(cntName);

                                // Fresh parameters with RSA-SHA256 and the current local time as
                                // the signing time.
                                var signatureParameters = SignatureParametersObtainer();
                                // Enveloped packaging places the signature inside the container
                                // XML itself. That is why the signed markup replaces InnerData
                                // below.
                                signatureParameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPED;

                                // The signature references the element whose Id is
                                // "electronic-document". RemoveSignature uses that reference URI
                                // to tell a main signature from a countersignature.
                                signatureParameters.ElementIdToSign = "electronic-document";

                                var xadesService = new FirmaXadesNet.XadesService();
                                SignatureDocument signedDocument;
                                // The Signer is assigned to the parameters by the using statement
                                // and disposed after signing, also when Sign throws.
                                using (signatureParameters.Signer = new FirmaXadesNet.Crypto.Signer(signingCert))
                                {
                                    // The stored text is passed as UTF-8 bytes in a memory stream,
                                    // and the stream is disposed once Sign returns.
                                    using (var inMs = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cnt.InnerData)))
                                        signedDocument = xadesService.Sign(inMs, signatureParameters);
                                }

                                // A timestamp is requested only for a non-empty TSA argument that
                                // is not the text "undefined" or "null".
                                if (!string.IsNullOrEmpty(tsaService64) && tsaService64 != "undefined" && tsaService64 != "null")
                                {
                                    var upgradeParameters = new FirmaXadesNet.Upgraders.Parameters.UpgradeParameters();

                                    // The TSA address is decoded from Base64; invalid encoding
                                    // gives an empty address.
                                    upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService64));

                                    var upgraderService = new FirmaXadesNet.Upgraders.XadesUpgraderService();
                                    // The upgrade to XAdES-T is tried with SHA-256 first and
                                    // retried with SHA-1 after any exception. If the retry also
                                    // fails, the exception reaches the outer catch, the store
                                    // keeps its previous content and an error is returned.
                                    try
                                    {
                                        upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                                        upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                    }
                                    catch (Exception er)
                                    {
                                        upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA1;
                                        upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                    }
                                }

                                // Status is set to Signed directly, not through CheckStatus.
                                cnt.Status = CntStat.Signed;
                                // The signed document's markup replaces the stored content.
                                cnt.InnerData = signedDocument.Document.InnerXml;

                                // The returned Id is what callers pass as sigId64 to countersign,
                                // validate or remove this signature.
                                result = ConvertToBase64String(signedDocument.XadesSignature.Signature.Id);
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                // Only the inner exception's text goes to frmMain.LogWriter. Without an inner
                // exception the null-conditional gives null, and only the prefix is passed.
                frmMain.LogWriter("SignDocument ->\n" + er.InnerException?.ToString());
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Поставить подпись.
        /// Возвращает Base64 строковое представление идентификатора созданной подписи в контейнере документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="certPath">
        /// Путь к файлу производимого подписания
        /// </param>
        /// <param name="certPass">
        /// Пароль доступа к сертификату
        /// </param>
        /// <param name="tsaService64">
        /// Base64 строковое представление адреса TSA службы
        /// </param>
        /// <returns>
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </returns>
        public static string SignDocument(string cntName64, string certPath, string certPass, string tsaService64 = null)
        {
            // These checks run outside the try. A null certPath passes the empty test, and
            // File.Exists(null) returns false, so the caller gets the not-found error.
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (certPath == "")
                return FormatErrorMessage("Не указан путь к файлу сертификата.");
            if (!File.Exists(certPath))
                return FormatErrorMessage("Сертификат не найден.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                // Loads the certificate file with its password. A wrong password or an unreadable
                // file throws and comes back as an error. Exportable lets the loaded private key
                // be exported.
                var signingCert = new X509Certificate2(certPath, certPass, X509KeyStorageFlags.Exportable);

                if (!signingCert.HasPrivateKey)
                {
                    return FormatErrorMessage("Сертификат не содержит личный ключ для создания ЕЦП.");
                }
                else
                {
                    if (signingCert.NotAfter < DateTime.Now)
                    {
                        return FormatErrorMessage("Период действия сертификата истёк.");
                    }
                    else
                    {
                        // The key-usage extension is found by its display name, in English or in
                        // Russian. On a system that shows it under another name, this check is
                        // skipped. When the extension exists but lacks DigitalSignature, the
                        // certificate is refused.
                        if (signingCert.Extensions.Count > 0)
                        {
                            X509Extension[] extensions = new X509Extension[signingCert.Extensions.Count];
                            signingCert.Extensions.CopyTo(extensions, 0);
                            var certKeyUsage = (X509KeyUsageExtension)extensions.Where(p => (p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа")).FirstOrDefault();
                            if (certKeyUsage != null)
                            {
                                // certKeyUsage is non-null here, so the test reduces to whether
                                // the flag list, written like "KeyEncipherment, DigitalSignature",
                                // lacks DigitalSignature.
                                if (!certKeyUsage?.KeyUsages.ToString().Contains("DigitalSignature") == true)
                                {
                                    return FormatErrorMessage("Сертификат не предназначен для создания цифровой подписи.");
                                }
                            }
                        }

                        // The same chain check as the store-based overload runs after the
                        // key-usage test.
                        if (!CheckCertificateLocal(signingCert))
                        {
                            return FormatErrorMessage("Сертификат или цепочка доверенных сертификатов содержат ошибки.");
                        }
                        else
                        {
                            var cnt = cs.GetCnt(cntName);

                            // From here on the signing steps match the store-based overload:
                            // enveloped, RSA-SHA256, referencing electronic-document.
                            var signatureParameters = SignatureParametersObtainer();
                            signatureParameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPED;

                            signatureParameters.ElementIdToSign = "electronic-document";

                            var xadesService = new FirmaXadesNet.XadesService();
                            SignatureDocument signedDocument;
                            using (signatureParameters.Signer = new FirmaXadesNet.Crypto.Signer(signingCert))
                            {
                                using (var inMs = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cnt.InnerData)))
                                    signedDocument = xadesService.Sign(inMs, signatureParameters);
                            }

                            // Same optional timestamp upgrade, with its SHA-256 then SHA-1 order;
                            // a double failure leaves the store untouched.
                            if (!string.IsNullOrEmpty(tsaService64) && tsaService64 != "undefined" && tsaService64 != "null")
                            {
                                var upgradeParameters = new FirmaXadesNet.Upgraders.Parameters.UpgradeParameters();

                                upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService64));

                                var upgraderService = new FirmaXadesNet.Upgraders.XadesUpgraderService();
                                try
                                {
                                    upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                                    upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                }
                                catch (Exception er)
                                {
                                    upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA1;
                                    upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                }
                            }

                            cnt.Status = CntStat.Signed;
                            // OuterXml of the signed document replaces the stored content.
                            cnt.InnerData = signedDocument.Document.OuterXml;

                            // Returns from inside the nested branches. Every path through the try
                            // either returns here or returns an error.
                            return ConvertToBase64String(signedDocument.XadesSignature.Signature.Id);
                        }
                    }
                }
            }
            catch (Exception er)
            {
                frmMain.LogWriter("SignDocument ->\n" + er.InnerException?.ToString());
                return FormatErrorMessage(er.Message);
            }
        }

        /// <summary>
        /// Поставить подпись.
        /// Возвращает Base64 строковое представление идентификатора созданной подписи в контейнере документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="certData64">
        /// Содержимое сертификата, закодированное в Base64 формат
        /// </param>
        /// <param name="certPass64">
        /// Пароль доступа к сертификату, закодированный в Base64 формат
        /// </param>
        /// <param name="tsaService64">
        /// Base64 строковое представление адреса TSA службы
        /// </param>
        /// <returns>
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </returns>
        public static string SignDocument2(string cntName64, string certData64, string certPass64, string tsaService64 = null)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указан путь к контейнеру документов.");
            if (certData64 == "")
                return FormatErrorMessage("Не задано содержимое сертификата.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var certPass = "";
                // A null password becomes empty. A present one is decoded, and invalid Base64 also
                // becomes empty.
                if (certPass64 != null)
                    certPass = ConvertFromBase64String(certPass64);

                if (tsaService64 != null)
                    ConvertFromBase64String(tsaService64);

                // The bytes may be a PFX with its key or a plain certificate without one; both
                // load here.
                var certData = Convert.FromBase64String(certData64);
                var signingCert = new X509Certificate2(certData, certPass, X509KeyStorageFlags.Exportable);

                // For a certificate without a private key, the same thumbprint is looked up in
                // CurrentUser\My among certificates that pass validation, and the first match is
                // copied. When none matches, indexing the empty collection throws and an error is
                // returned.
                if (!signingCert.HasPrivateKey)
                {
                    var CertStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    CertStore.Open(OpenFlags.ReadOnly);
                    signingCert = new X509Certificate2(CertStore.Certificates.Find(X509FindType.FindByThumbprint, signingCert.Thumbprint, true)[0]);
                    CertStore.Close();
                    if (signingCert == null)
                    {
                        return FormatErrorMessage("Сертификат не найден.");
                    }
                    else
                    {
                        if (!signingCert.HasPrivateKey)
                        {
                            return FormatErrorMessage("Сертификат не содержит личный ключ для создания ЕЦП.");
                        }
                    }
                }

                // The expiry check applies to whichever certificate the steps above produced,
                // supplied or found in the store.
                if (signingCert.NotAfter < DateTime.Now)
                {
                    return FormatErrorMessage("Период действия сертификата истёк.");
                }
                else
                {
                    // Same key-usage test as the file overload: skipped when no extension carries
                    // either display name, and refusing certificates without DigitalSignature.
                    if (signingCert.Extensions.Count > 0)
                    {
                        X509Extension[] extensions = new X509Extension[signingCert.Extensions.Count];
                        signingCert.Extensions.CopyTo(extensions, 0);
                        var certKeyUsage = (X509KeyUsageExtension)extensions.Where(p => (p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа")).FirstOrDefault();
                        if (certKeyUsage != null)
                        {
                            if (!certKeyUsage?.KeyUsages.ToString().Contains("DigitalSignature") == true)
                            {
                                return FormatErrorMessage("Сертификат не предназначен для создания цифровой подписи.");
                            }
                        }
                    }

                    if (!CheckCertificateLocal(signingCert))
                    {
                        return FormatErrorMessage("Сертификат или цепочка доверенных сертификатов содержат ошибки.");
                    }
                    else
                    {
                        // The container is fetched only after every certificate check has passed.
                        var cnt = cs.GetCnt(cntName);

                        var signatureParameters = SignatureParametersObtainer();
                        signatureParameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPED;

                        signatureParameters.ElementIdToSign = "electronic-document";

                        var xadesService = new FirmaXadesNet.XadesService();
                        SignatureDocument signedDocument;
                        using (signatureParameters.Signer = new FirmaXadesNet.Crypto.Signer(signingCert))
                        {
                            using (var inMs = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cnt.InnerData)))
                                signedDocument = xadesService.Sign(inMs, signatureParameters);
                        }

                        // A timestamp is added only for a usable TSA argument, with the same
                        // two-digest retry.
                        if (!string.IsNullOrEmpty(tsaService64) && tsaService64 != "undefined" && tsaService64 != "null")
                        {
                            var upgradeParameters = new FirmaXadesNet.Upgraders.Parameters.UpgradeParameters();

                            upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService64));

                            var upgraderService = new FirmaXadesNet.Upgraders.XadesUpgraderService();
                            try
                            {
                                upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                                upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                            }
                            catch (Exception er)
                            {
                                upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA1;
                                upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                            }
                        }

                        cnt.Status = CntStat.Signed;
                        // The signed markup replaces the stored content, and the status is already
                        // set to Signed.
                        cnt.InnerData = signedDocument.Document.OuterXml;

                        result = ConvertToBase64String(signedDocument.XadesSignature.Signature.Id);
                    }
                }
            }
            catch (Exception er)
            {
                // The same logging as the other signing overloads precedes the error result.
                frmMain.LogWriter("SignDocument ->\n" + er.InnerException?.ToString());
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Поставить подпись.
        /// Возвращает Base64 строковое представление идентификатора созданной подписи в контейнере документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="thumbPrint64">
        /// Base64 строковое представление отпечатка сертификата
        /// </param>
        /// <param name="tsaService64">
        /// Base64 строковое представление адреса TSA службы
        /// </param>
        /// <returns>
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </returns>
        public static string SignDocument3(string cntName64, string thumbPrint64, string tsaService64 = null)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указан путь к контейнеру документов.");
            if (thumbPrint64 == "")
                return FormatErrorMessage("Не указан отпечаток сертификата.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                // The thumbprint is decoded and handed to Find as it is.
                var thumbPrint = ConvertFromBase64String(thumbPrint64);
                if (tsaService64 != null)
                    ConvertFromBase64String(tsaService64);

                // Only CurrentUser\My is searched, with the validation filter on, and the store is
                // closed right after the certificate is copied.
                var CertStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                CertStore.Open(OpenFlags.ReadOnly);
                // When no certificate matches, indexing the empty result throws, and the caller
                // gets that exception's message as the error.
                var signingCert = new X509Certificate2(CertStore.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, true)[0]);
                CertStore.Close();
                if (signingCert == null)
                {
                    return FormatErrorMessage("Сертификат не найден.");
                }
                else
                {
                    // A certificate found without a private key cannot sign, so the call stops
                    // here.
                    if (!signingCert.HasPrivateKey)
                    {
                        return FormatErrorMessage("Сертификат не содержит личный ключ для создания ЕЦП.");
                    }
                }

                if (signingCert.NotAfter < DateTime.Now)
                {
                    return FormatErrorMessage("Период действия сертификата истёк.");
                }
                else
                {
                    // The key-usage test matches the other overloads.
                    if (signingCert.Extensions.Count > 0)
                    {
                        X509Extension[] extensions = new X509Extension[signingCert.Extensions.Count];
                        signingCert.Extensions.CopyTo(extensions, 0);
                        var certKeyUsage = (X509KeyUsageExtension)extensions.Where(p => (p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа")).FirstOrDefault();
                        if (certKeyUsage != null)
                        {
                            if (!certKeyUsage?.KeyUsages.ToString().Contains("DigitalSignature") == true)
                            {
                                return FormatErrorMessage("Сертификат не предназначен для создания цифровой подписи.");
                            }
                        }
                    }

                    if (!CheckCertificateLocal(signingCert))
                    {
                        return FormatErrorMessage("Сертификат или цепочка доверенных сертификатов содержат ошибки.");
                    }
                    else
                    {
                        // Signing follows the same steps as the other SignDocument overloads.
                        var cnt = cs.GetCnt(cntName);

                        var signatureParameters = SignatureParametersObtainer();
                        signatureParameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPED;

                        signatureParameters.ElementIdToSign = "electronic-document";

                        var xadesService = new FirmaXadesNet.XadesService();
                        SignatureDocument signedDocument;
                        using (signatureParameters.Signer = new FirmaXadesNet.Crypto.Signer(signingCert))
                        {
                            using (var inMs = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cnt.InnerData)))
                                signedDocument = xadesService.Sign(inMs, signatureParameters);
                        }

                        if (!string.IsNullOrEmpty(tsaService64) && tsaService64 != "undefined" && tsaService64 != "null")
                        {
                            var upgradeParameters = new FirmaXadesNet.Upgraders.Parameters.UpgradeParameters();

                            upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService64));

                            var upgraderService = new FirmaXadesNet.Upgraders.XadesUpgraderService();
                            try
                            {
                                upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                                upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                            }
                            catch (Exception er)
                            {
                                upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA1;
                                upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                            }
                        }

                        cnt.Status = CntStat.Signed;
                        // The signed markup replaces the stored content.
                        cnt.InnerData = signedDocument.Document.OuterXml;

                        result = ConvertToBase64String(signedDocument.XadesSignature.Signature.Id);
                    }
                }
            }
            catch (Exception er)
            {
                frmMain.LogWriter("SignDocument ->\n" + er.InnerException?.ToString());
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Поставить встречную подпись (визу).
        /// Возвращает Base64 строковое представление идентификатора созданной подписи в контейнере документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <param name="storeLocation">
        /// Расположение хранилищ сертификатов:
        ///  - «CurrentUser» - Параметры пользователя
        ///  - «LocalMachine» - Параметры компьютера
        /// </param>
        /// <param name="storeName">
        /// Имя хранилища сертификатов. Возможные имена:
        ///  - «AddressBook»
        ///  - «AuthRoot»
        ///  - «CertificateAuthority»
        ///  - «Disallowed»
        ///  - «My»
        ///  - «Root»
        ///  - «TrustedPeople»
        ///  - «TrustedPublisher»
        /// </param>
        /// <param name="flags">
        /// Режим доступа к хранилищу через перечисление OpenFlags
        ///  - OpenFlags.ReadOnly (0)
        ///  - OpenFlags.ReadWrite (1)
        ///  - OpenFlags.MaxAllowed (3)
        ///  - OpenFlags.OpenExistingOnly (4)
        ///  - OpenFlags.IncludeArchived (8)
        /// </param>
        /// <param name="multy">
        /// Режим выбора одиночного/множественного сертификата из возможных:
        ///  - Одиночный сертификат - X509SelectionFlag.SingleSelection (0)
        ///  - Множественный сертификат - X509SelectionFlag.MultiSelection (1)
        /// </param>
        /// <param name="tsaService64">
        /// Base64 строковое представление адреса TSA службы
        /// </param>
        /// <returns>
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </returns>
        public static string SignSignature(string cntName64, string sigId64, string storeLocation, string storeName, int flags, int multy, string tsaService64 = null)
        {
            var result = "";
            // Only empty arguments are rejected up front.
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор визируемой подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                // sigId is the Id of the signature to countersign, as returned by a SignDocument
                // call.
                var sigId = ConvertFromBase64String(sigId64);

                // Certificate choice follows the store-based SignDocument: time-valid, signing key
                // usage, validated, private key present, picked in the dialog.
                var storeLoc = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                var store = new X509Store(storeName, storeLoc);
                var storeFlags = (OpenFlags)flags;
                var selectFlags = (X509SelectionFlag)multy;

                store.Open(storeFlags);

                var filtered_certs = new X509Certificate2Collection();
                var tmp_store = new X509Certificate2Collection(store.Certificates
                    .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                    .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true)
                    .Cast<X509Certificate2>()
                    .OrderByDescending(c => c.Extensions.Count > 4 ? c.Extensions[4].Oid.Value : (String.IsNullOrEmpty(c.FriendlyName) ? c.GetNameInfo(X509NameType.SimpleName, false) : c.FriendlyName))
                    .ToArray());
                foreach (X509Certificate2 cert in tmp_store)
                {
                    if (cert.HasPrivateKey) filtered_certs.Add(cert);
                }
                var x509ColForSignature = X509Certificate2UI.SelectFromCollection(filtered_certs, "Выбор сертификата", "Выберите сертификат с личной подписью", selectFlags);
                store.Close();

                // Cancelling the picker returns an error and leaves the container unchanged.
                if (x509ColForSignature.Count == 0)
                {
                    return FormatErrorMessage("Сертификат подписи не выбран.");
                }
                else
                {
                    var signingCert = x509ColForSignature[0];
                    if (!signingCert.HasPrivateKey)
                    {
                        return FormatErrorMessage("Сертификат не содержит личный ключ для создания ЕЦП.");
                    }
                    else
                    {
                        if (signingCert.NotAfter < DateTime.Now)
                        {
                            return FormatErrorMessage("Период действия сертификата истёк.");
                        }
                        else
                        {
                            // The chosen certificate must pass the chain check before anything is
                            // loaded.
                            if (!CheckCertificateLocal(signingCert))
                            {
                                return FormatErrorMessage("Сертификат или цепочка доверенных сертификатов содержат ошибки.");
                            }
                            else
                            {
                                var cnt = cs.GetCnt(cntName);

                                var xDoc = new XmlDocument();
                                xDoc.PreserveWhitespace = true;
                                // The stored XML is parsed once, and every signature Load finds in
                                // it is scanned.
                                xDoc.LoadXml(cnt.InnerData);

                                SignatureDocument signedDocument = null;

                                var signatureParameters = SignatureParametersObtainer();
                                var xadesService = new FirmaXadesNet.XadesService();
                                // Load yields one SignatureDocument per signature it finds. The
                                // loop stops at the first one whose Id equals sigId.
                                foreach (var doc in xadesService.Load(xDoc))
                                {
                                    if (doc.XadesSignature.Signature.Id == sigId)
                                    {
                                        using (signatureParameters.Signer = new FirmaXadesNet.Crypto.Signer(signingCert))
                                        {
                                            // CounterSign returns a SignatureDocument that carries
                                            // the new countersignature.
                                            signedDocument = xadesService.CounterSign(doc, signatureParameters);

                                            // validate
                                            var validationResult = xadesService.Validate(signedDocument);
                                            // The result is validated before anything is stored.
                                            // An invalid result returns the validation message as
                                            // an error and leaves InnerData untouched.
                                            if (!validationResult.IsValid)
                                                return FormatErrorMessage(validationResult.Message);

                                            //upgrade to XadesT format
                                            if (!string.IsNullOrEmpty(tsaService64) && tsaService64 != "undefined" && tsaService64 != "null"
                                                && signedDocument.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection.Count > 0)
                                            {
                                                // Runs only for a usable TSA argument and when the
                                                // result holds at least one countersignature, which
                                                // CounterSign has just added. sigId then takes
                                                // xadesService.SignatureId, and the document is
                                                // serialized and loaded again, so the signature with
                                                // that Id is upgraded as its own SignatureDocument.
                                                sigId = xadesService.SignatureId;
                                                using (var inMs = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(signedDocument.Document.OuterXml)))
                                                {
                                                    // When no reloaded signature has that Id,
                                                    // signedDocument stays the countersigned document
                                                    // without a timestamp.
                                                    foreach (var binDoc in xadesService.Load((inMs)))
                                                    {
                                                        if (binDoc.XadesSignature.Signature.Id == sigId)
                                                        {
                                                            // The reloaded SignatureDocument replaces
                                                            // signedDocument, so the markup stored below
                                                            // includes the timestamp that Upgrade adds.
                                                            signedDocument = binDoc;
                                                            var upgradeParameters = new FirmaXadesNet.Upgraders.Parameters.UpgradeParameters();

                                                            upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService64));

                                                            var upgraderService = new FirmaXadesNet.Upgraders.XadesUpgraderService();
                                                            // SHA-256 is tried first and SHA-1 second. A second
                                                            // failure leaves through the outer catch before
                                                            // anything is stored.
                                                            try
                                                            {
                                                                upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                                                                upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                                            }
                                                            catch (Exception er)
                                                            {
                                                                upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA1;
                                                                upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                                            }
                                                        }
                                                    }
                                                }

                                            }
                                        }
                                        // Stored inside the match, and the loop is left at once,
                                        // so each call countersigns a single signature.
                                        cnt.InnerData = signedDocument.Document.OuterXml;
                                        break;
                                    }
                                }

                                // Still null only when no signature had the requested Id.
                                if (signedDocument == null)
                                    return FormatErrorMessage("Визируемая подпись не найдена.");

                                // Status is set to Signed, and the returned Id is that of the
                                // signature signedDocument carries. After a timestamp upgrade,
                                // that is the signature found at the reload step.
                                cnt.Status = CntStat.Signed;
                                result = ConvertToBase64String(signedDocument.XadesSignature.Signature.Id);
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Поставить встречную подпись (визу).
        /// Возвращает Base64 строковое представление идентификатора созданной подписи в контейнере документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <param name="certPath">
        /// Путь к файлу производимого подписания
        /// </param>
        /// <param name="certPass">
        /// Пароль доступа к сертификату
        /// </param>
        /// <param name="tsaService64">
        /// Base64 строковое представление адреса TSA службы
        /// </param>
        /// <returns>
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </returns>
        public static string SignSignature(string cntName64, string sigId64, string certPath, string certPass, string tsaService64 = null)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор визируемой подписи.");
            // certPath is checked only for emptiness; a missing file fails in the X509Certificate2
            // constructor and returns an error.
            if (certPath == "")
                return FormatErrorMessage("Не указан путь к файлу сертификата.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var sigId = ConvertFromBase64String(sigId64);

                // The password is passed as given here, not Base64-decoded, unlike the data-based
                // overloads.
                var signingCert = new X509Certificate2(certPath, certPass, X509KeyStorageFlags.Exportable);

                if (!signingCert.HasPrivateKey)
                {
                    return FormatErrorMessage("Сертификат не содержит личный ключ для создания ЕЦП.");
                }
                else
                {
                    if (signingCert.NotAfter < DateTime.Now)
                    {
                        return FormatErrorMessage("Период действия сертификата истёк.");
                    }
                    else
                    {
                        // Key usage is tested by display name, as in the file-based SignDocument.
                        if (signingCert.Extensions.Count > 0)
                        {
                            X509Extension[] extensions = new X509Extension[signingCert.Extensions.Count];
                            signingCert.Extensions.CopyTo(extensions, 0);
                            var certKeyUsage = (X509KeyUsageExtension)extensions.Where(p => (p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа")).FirstOrDefault();
                            if (certKeyUsage != null)
                            {
                                if (!certKeyUsage?.KeyUsages.ToString().Contains("DigitalSignature") == true)
                                {
                                    return FormatErrorMessage("Сертификат не предназначен для создания цифровой подписи.");
                                }
                            }
                        }

                        if (!CheckCertificateLocal(signingCert))
                        {
                            return FormatErrorMessage("Сертификат или цепочка доверенных сертификатов содержат ошибки.");
                        }
                        else
                        {
                            var cnt = cs.GetCnt(cntName);

                            var xDoc = new XmlDocument();
                            xDoc.PreserveWhitespace = true;
                            xDoc.LoadXml(cnt.InnerData);

                            SignatureDocument signedDocument = null;

                            var signatureParameters = SignatureParametersObtainer();
                            var xadesService = new FirmaXadesNet.XadesService();
                            // Each signature in the stored XML is compared against the requested
                            // Id.
                            foreach (var doc in xadesService.Load(xDoc))
                            {
                                if (doc.XadesSignature.Signature.Id == sigId)
                                {
                                    using (signatureParameters.Signer = new FirmaXadesNet.Crypto.Signer(signingCert))
                                    {
                                        // The countersignature is made over the matching signature
                                        // with the loaded certificate.
                                        signedDocument = xadesService.CounterSign(doc, signatureParameters);

                                        // validate
                                        var validationResult = xadesService.Validate(signedDocument);
                                        // A result that fails validation is reported with the
                                        // library's message, and nothing is stored.
                                        if (!validationResult.IsValid)
                                            return FormatErrorMessage(validationResult.Message);

                                        //upgrade to XadesT format
                                        if (!string.IsNullOrEmpty(tsaService64) && tsaService64 != "undefined" && tsaService64 != "null"
                                            && signedDocument.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection.Count > 0)
                                        {
                                            // The reload by the service's SignatureId lets the
                                            // timestamp attach to the new countersignature.
                                            sigId = xadesService.SignatureId;
                                            using (var inMs = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(signedDocument.Document.OuterXml)))
                                            {
                                                foreach (var binDoc in xadesService.Load((inMs)))
                                                {
                                                    if (binDoc.XadesSignature.Signature.Id == sigId)
                                                    {
                                                        signedDocument = binDoc;
                                                        var upgradeParameters = new FirmaXadesNet.Upgraders.Parameters.UpgradeParameters();

                                                        upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService64));

                                                        var upgraderService = new FirmaXadesNet.Upgraders.XadesUpgraderService();
                                                        try
                                                        {
                                                            upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                                                            upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                                        }
                                                        catch (Exception er)
                                                        {
                                                            upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA1;
                                                            upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }
                                    // The countersigned, and possibly timestamped, markup replaces
                                    // the stored content.
                                    cnt.InnerData = signedDocument.Document.OuterXml;
                                    break;
                                }
                            }

                            // An Id that matched no signature is reported as an error.
                            if (signedDocument == null)
                                return FormatErrorMessage("Визируемая подпись не найдена.");

                            cnt.Status = CntStat.Signed;
                            result = ConvertToBase64String(signedDocument.XadesSignature.Signature.Id);
                        }
                    }
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Поставить встречную подпись (визу).
        /// Возвращает Base64 строковое представление идентификатора созданной подписи в контейнере документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <param name="certData64">
        /// Содержимое сертификата, закодированное в Base64 формат
        /// </param>
        /// <param name="certPass64">
        /// Пароль доступа к сертификату, закодированный в Base64 формат
        /// </param>
        /// <param name="tsaService64">
        /// Base64 строковое представление адреса TSA службы
        /// </param>
        /// <returns>
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </returns>
        public static string SignSignature2(string cntName64, string sigId64, string certData64, string certPass64, string tsaService64 = null)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор визируемой подписи.");
            if (certData64 == "")
                return FormatErrorMessage("Не задано содержимое сертификата.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var sigId = ConvertFromBase64String(sigId64);
                // A null password becomes empty; otherwise it is decoded from Base64.
                var certPass = "";
                if (certPass64 != null)
                    certPass = ConvertFromBase64String(certPass64);

                if (tsaService64 != null)
                    ConvertFromBase64String(tsaService64);

                var certData = Convert.FromBase64String(certData64);
                var signingCert = new X509Certificate2(certData, certPass, X509KeyStorageFlags.Exportable);

                // Without a private key in the data, the certificate is taken from CurrentUser\My
                // by thumbprint, as in SignDocument2.
                if (!signingCert.HasPrivateKey)
                {
                    var CertStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    CertStore.Open(OpenFlags.ReadOnly);
                    signingCert = new X509Certificate2(CertStore.Certificates.Find(X509FindType.FindByThumbprint, signingCert.Thumbprint, true)[0]);
                    CertStore.Close();
                    if (signingCert == null)
                    {
                        return FormatErrorMessage("Сертификат не найден.");
                    }
                    else
                    {
                        if (!signingCert.HasPrivateKey)
                        {
                            return FormatErrorMessage("Сертификат не содержит личный ключ для создания ЕЦП.");
                        }
                    }
                }

                // The expiry check applies to whichever certificate the steps above produced,
                // supplied or found in the store.
                if (signingCert.NotAfter < DateTime.Now)
                {
                    return FormatErrorMessage("Период действия сертификата истёк.");
                }
                else
                {
                    if (signingCert.Extensions.Count > 0)
                    {
                        X509Extension[] extensions = new X509Extension[signingCert.Extensions.Count];
                        signingCert.Extensions.CopyTo(extensions, 0);
                        var certKeyUsage = (X509KeyUsageExtension)extensions.Where(p => (p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа")).FirstOrDefault();
                        if (certKeyUsage != null)
                        {
                            if (!certKeyUsage?.KeyUsages.ToString().Contains("DigitalSignature") == true)
                            {
                                return FormatErrorMessage("Сертификат не предназначен для создания цифровой подписи.");
                            }
                        }
                    }

                    if (!CheckCertificateLocal(signingCert))
                    {
                        return FormatErrorMessage("Сертификат или цепочка доверенных сертификатов содержат ошибки.");
                    }
                    else
                    {
                        var cnt = cs.GetCnt(cntName);

                        var xDoc = new XmlDocument();
                        xDoc.PreserveWhitespace = true;
                        xDoc.LoadXml(cnt.InnerData);

                        SignatureDocument signedDocument = null;

                        var signatureParameters = SignatureParametersObtainer();
                        var xadesService = new FirmaXadesNet.XadesService();
                        // Every signature Load finds is compared with the requested Id.
                        foreach (var doc in xadesService.Load(xDoc))
                        {
                            if (doc.XadesSignature.Signature.Id == sigId)
                            {
                                using (signatureParameters.Signer = new FirmaXadesNet.Crypto.Signer(signingCert))
                                {
                                    // CounterSign works on the single matching signature, and
                                    // validation follows before any store update.
                                    signedDocument = xadesService.CounterSign(doc, signatureParameters);

                                    // validate
                                    var validationResult = xadesService.Validate(signedDocument);
                                    if (!validationResult.IsValid)
                                        return FormatErrorMessage(validationResult.Message);

                                    //upgrade to XadesT format
                                    if (!string.IsNullOrEmpty(tsaService64) && tsaService64 != "undefined" && tsaService64 != "null"
                                        && signedDocument.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection.Count > 0)
                                    {
                                        // As in the other overloads, the timestamp is applied
                                        // after a reload by the service's SignatureId.
                                        sigId = xadesService.SignatureId;
                                        using (var inMs = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(signedDocument.Document.OuterXml)))
                                        {
                                            foreach (var binDoc in xadesService.Load((inMs)))
                                            {
                                                if (binDoc.XadesSignature.Signature.Id == sigId)
                                                {
                                                    signedDocument = binDoc;
                                                    var upgradeParameters = new FirmaXadesNet.Upgraders.Parameters.UpgradeParameters();

                                                    upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService64));

                                                    var upgraderService = new FirmaXadesNet.Upgraders.XadesUpgraderService();
                                                    try
                                                    {
                                                        upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                                                        upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                                    }
                                                    catch (Exception er)
                                                    {
                                                        upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA1;
                                                        upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                                // The stored content is replaced only on this path.
                                cnt.InnerData = signedDocument.Document.OuterXml;
                                break;
                            }
                        }

                        // No matching signature means nothing was stored and an error is returned.
                        if (signedDocument == null)
                            return FormatErrorMessage("Визируемая подпись не найдена.");

                        cnt.Status = CntStat.Signed;
                        result = ConvertToBase64String(signedDocument.XadesSignature.Signature.Id);
                    }
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Поставить встречную подпись (визу).
        /// Возвращает Base64 строковое представление идентификатора созданной подписи в контейнере документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <param name="thumbPrint64">
        /// Base64 строковое представление отпечатка сертификата
        /// </param>
        /// <param name="tsaService64">
        /// Base64 строковое представление адреса TSA службы
        /// </param>
        /// <returns>
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </returns>
        public static string SignSignature3(string cntName64, string sigId64, string thumbPrint64, string tsaService64 = null)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор визируемой подписи.");
            if (thumbPrint64 == "")
                return FormatErrorMessage("Не указан отпечаток сертификата.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var sigId = ConvertFromBase64String(sigId64);
                // The thumbprint is decoded from Base64 before the store lookup.
                var thumbPrint = ConvertFromBase64String(thumbPrint64);

                if (tsaService64 != null)
                    ConvertFromBase64String(tsaService64);

                var CertStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                CertStore.Open(OpenFlags.ReadOnly);
                // No match throws on the empty result, and the message becomes the error returned.
                var signingCert = new X509Certificate2(CertStore.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, true)[0]);
                CertStore.Close();
                if (signingCert == null)
                {
                    return FormatErrorMessage("Сертификат не найден.");
                }
                else
                {
                    // The store certificate must hold a private key to countersign.
                    if (!signingCert.HasPrivateKey)
                    {
                        return FormatErrorMessage("Сертификат не содержит личный ключ для создания ЕЦП.");
                    }
                }

                if (signingCert.NotAfter < DateTime.Now)
                {
                    return FormatErrorMessage("Период действия сертификата истёк.");
                }
                else
                {
                    if (signingCert.Extensions.Count > 0)
                    {
                        X509Extension[] extensions = new X509Extension[signingCert.Extensions.Count];
                        signingCert.Extensions.CopyTo(extensions, 0);
                        var certKeyUsage = (X509KeyUsageExtension)extensions.Where(p => (p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа")).FirstOrDefault();
                        if (certKeyUsage != null)
                        {
                            if (!certKeyUsage?.KeyUsages.ToString().Contains("DigitalSignature") == true)
                            {
                                return FormatErrorMessage("Сертификат не предназначен для создания цифровой подписи.");
                            }
                        }
                    }

                    if (!CheckCertificateLocal(signingCert))
                    {
                        return FormatErrorMessage("Сертификат или цепочка доверенных сертификатов содержат ошибки.");
                    }
                    else
                    {
                        var cnt = cs.GetCnt(cntName);

                        var xDoc = new XmlDocument();
                        xDoc.PreserveWhitespace = true;
                        xDoc.LoadXml(cnt.InnerData);

                        SignatureDocument signedDocument = null;

                        var signatureParameters = SignatureParametersObtainer();
                        var xadesService = new FirmaXadesNet.XadesService();
                        // Scans the parsed signatures for the requested Id.
                        foreach (var doc in xadesService.Load(xDoc))
                        {
                            if (doc.XadesSignature.Signature.Id == sigId)
                            {
                                using (signatureParameters.Signer = new FirmaXadesNet.Crypto.Signer(signingCert))
                                {
                                    // Countersigns the match; the validation that follows must
                                    // succeed before anything is stored.
                                    signedDocument = xadesService.CounterSign(doc, signatureParameters);

                                    // validate
                                    var validationResult = xadesService.Validate(signedDocument);
                                    if (!validationResult.IsValid)
                                        return FormatErrorMessage(validationResult.Message);

                                    //upgrade to XadesT format
                                    if (!string.IsNullOrEmpty(tsaService64) && tsaService64 != "undefined" && tsaService64 != "null"
                                        && signedDocument.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection.Count > 0)
                                    {
                                        // Reloads the countersigned markup to find the new
                                        // signature by the service's SignatureId for the
                                        // timestamp.
                                        sigId = xadesService.SignatureId;
                                        using (var inMs = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(signedDocument.Document.OuterXml)))
                                        {
                                            foreach (var binDoc in xadesService.Load((inMs)))
                                            {
                                                if (binDoc.XadesSignature.Signature.Id == sigId)
                                                {
                                                    signedDocument = binDoc;
                                                    var upgradeParameters = new FirmaXadesNet.Upgraders.Parameters.UpgradeParameters();

                                                    upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService64));

                                                    var upgraderService = new FirmaXadesNet.Upgraders.XadesUpgraderService();
                                                    try
                                                    {
                                                        upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                                                        upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                                    }
                                                    catch (Exception er)
                                                    {
                                                        upgradeParameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA1;
                                                        upgraderService.Upgrade(signedDocument, FirmaXadesNet.Upgraders.SignatureFormat.XadesT, upgradeParameters);
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                                // Replaces the stored content with the countersigned markup and
                                // stops at the first match.
                                cnt.InnerData = signedDocument.Document.OuterXml;
                                break;
                            }
                        }

                        if (signedDocument == null)
                            return FormatErrorMessage("Визируемая подпись не найдена.");

                        cnt.Status = CntStat.Signed;
                        result = ConvertToBase64String(signedDocument.XadesSignature.Signature.Id);
                    }
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Удалить подпись из контейнера документов.
        /// Возвращается Base64 строковое представление объекта ошибки,
        /// начинающейся с "Ошибка." в случае ошибки или "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <param name="storeLocation">
        /// Расположение хранилищ сертификатов:
        ///  - «CurrentUser» - Параметры пользователя
        ///  - «LocalMachine» - Параметры компьютера
        /// </param>
        /// <param name="storeName">
        /// Имя хранилища сертификатов. Возможные имена:
        ///  - «AddressBook»
        ///  - «AuthRoot»
        ///  - «CertificateAuthority»
        ///  - «Disallowed»
        ///  - «My»
        ///  - «Root»
        ///  - «TrustedPeople»
        ///  - «TrustedPublisher»
        /// </param>
        /// <param name="flags">
        /// Режим доступа к хранилищу через перечисление OpenFlags
        ///  - OpenFlags.ReadOnly (0)
        ///  - OpenFlags.ReadWrite (1)
        ///  - OpenFlags.MaxAllowed (3)
        ///  - OpenFlags.OpenExistingOnly (4)
        ///  - OpenFlags.IncludeArchived (8)
        /// </param>
        /// <param name="multy">
        /// Режим выбора одиночного/множественного сертификата из возможных:
        ///  - Одиночный сертификат - X509SelectionFlag.SingleSelection (0)
        ///  - Множественный сертификат - X509SelectionFlag.MultiSelection (1)
        /// </param>
        /// <returns>
        /// Возвращается Base64 строковое представление объекта ошибки,
        /// начинающейся с "Ошибка." в случае ошибки или "OK"
        /// </returns>
        public static string RemoveSignature(string cntName64, string sigId64, string storeLocation, string storeName, int flags, int multy)
        {
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var sigId = ConvertFromBase64String(sigId64);

                // Certificate choice uses the signing filter of SignDocument, so the certificate
                // offered for removal must itself qualify for signing.
                var storeLoc = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                var store = new X509Store(storeName, storeLoc);
                var storeFlags = (OpenFlags)flags;
                var selectFlags = (X509SelectionFlag)multy;

                store.Open(storeFlags);

                var filtered_certs = new X509Certificate2Collection();
                var tmp_store = new X509Certificate2Collection(store.Certificates
                    .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                    .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true)
                    .Cast<X509Certificate2>()
                    .OrderByDescending(c => c.Extensions.Count > 4 ? c.Extensions[4].Oid.Value : (String.IsNullOrEmpty(c.FriendlyName) ? c.GetNameInfo(X509NameType.SimpleName, false) : c.FriendlyName))
                    .ToArray());
                foreach (X509Certificate2 cert in tmp_store)
                {
                    if (cert.HasPrivateKey) filtered_certs.Add(cert);
                }
                var signingCert = X509Certificate2UI.SelectFromCollection(filtered_certs, "Выбор сертификата", "Выберите сертификат с личной подписью", selectFlags);
                store.Close();

                // Cancelling the picker returns an error and leaves the container unchanged.
                if (signingCert.Count == 0)
                {
                    return FormatErrorMessage("Сертификат подписи не выбран.");
                }
                else
                {
                    // Only the first selected certificate is compared.
                    var cert = signingCert[0];

                    var cnt = cs.GetCnt(cntName);

                    var xDoc = new XmlDocument();
                    xDoc.PreserveWhitespace = true;
                    xDoc.LoadXml(cnt.InnerData);

                    var xadesService = new FirmaXadesNet.XadesService();
                    foreach (var doc in xadesService.Load(xDoc))
                    {
                        if (doc.XadesSignature.Signature.Id == sigId)
                        {
                            // Removal needs no private-key operation. The chosen certificate only
                            // has to carry the same thumbprint as the signature's signing
                            // certificate. A signature found with another certificate stops the
                            // call with an error, and nothing is stored.
                            if (doc.XadesSignature.GetSigningCertificate().Thumbprint == cert.Thumbprint)
                            {
                                // The first reference's URI tells the kinds apart.
                                // "#electronic-document" is the reference SignDocument creates, so
                                // that signature element is removed from its parent directly.
                                var Uri = ((Reference)doc.XadesSignature.Signature.SignedInfo.References[0]).Uri;
                                if (Uri == "#electronic-document")
                                    doc.XadesSignature.GetSignatureElement().ParentNode.RemoveChild(doc.XadesSignature.GetSignatureElement());
                                else
                                {
                                    // Otherwise the signature is treated as a countersignature
                                    // wrapped in another element. That wrapper is removed from its
                                    // own parent, and the parent is removed too once it has no
                                    // child nodes left. With whitespace preserved, a parent
                                    // holding only a newline still counts one child and stays.
                                    var parent = doc.XadesSignature.GetSignatureElement().ParentNode.ParentNode;
                                    parent.RemoveChild(doc.XadesSignature.GetSignatureElement().ParentNode);
                                    if (parent.ChildNodes.Count == 0)
                                        parent.ParentNode.RemoveChild(parent);
                                }
                                // Serializes doc.Document, the document the removal was applied
                                // to, into the store.
                                cnt.InnerData = doc.Document.OuterXml;
                                break;
                            }
                            else
                                return FormatErrorMessage("Выбран неверный сертификат.");
                        }
                    }

                    // Counts the signatures still present in the updated content. Any left keeps
                    // Signed; none lets CheckStatus derive the state. If sigId matched nothing,
                    // the content is unchanged and OK is still returned.
                    if (Convert.ToInt32(ConvertFromBase64String(GetSigCount(cntName64))) > 0)
                        cnt.Status = CntStat.Signed;
                    else
                        cnt.Status = CheckStatus(cntName64);
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return ConvertToBase64String("OK");
        }

        /// <summary>
        /// Удалить подпись из контейнера документов.
        /// Возвращается Base64 строковое представление объекта ошибки,
        /// начинающейся с "Ошибка." в случае ошибки или "OK"
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <param name="certPath">
        /// Путь к файлу производимого подписания
        /// </param>
        /// <param name="certPass">
        /// Пароль доступа к сертификату
        /// </param>
        /// <returns>
        /// Возвращается Base64 строковое представление объекта ошибки,
        /// начинающейся с "Ошибка." в случае ошибки или "OK"
        /// </returns>
        public static string RemoveSignature(string cntName64, string sigId64, string certPath, string certPass)
        {
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var sigId = ConvertFromBase64String(sigId64);

                // DefaultKeySet is enough because only the thumbprint is compared. A missing or
                // empty certPath makes the constructor throw, and an error is returned.
                var cert = new X509Certificate2(certPath, certPass, X509KeyStorageFlags.DefaultKeySet);


                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                var xadesService = new FirmaXadesNet.XadesService();
                foreach (var doc in xadesService.Load(xDoc))
                {
                    if (doc.XadesSignature.Signature.Id == sigId)
                    {
                        // Same thumbprint rule as the store-based overload; a different
                        // certificate returns an error without changes.
                        if (doc.XadesSignature.GetSigningCertificate().Thumbprint == cert.Thumbprint)
                        {
                            // The reference URI decides between removing the signature element and
                            // removing its wrapper, as in the store-based overload.
                            var Uri = ((Reference)doc.XadesSignature.Signature.SignedInfo.References[0]).Uri;
                            if (Uri == "#electronic-document")
                                doc.XadesSignature.GetSignatureElement().ParentNode.RemoveChild(doc.XadesSignature.GetSignatureElement());
                            else
                            {
                                var parent = doc.XadesSignature.GetSignatureElement().ParentNode.ParentNode;
                                parent.RemoveChild(doc.XadesSignature.GetSignatureElement().ParentNode);
                                if (parent.ChildNodes.Count == 0)
                                    parent.ParentNode.RemoveChild(parent);
                            }
                            cnt.InnerData = doc.Document.OuterXml;
                            break;
                        }
                        else
                            return FormatErrorMessage("Выбран неверный сертификат.");
                    }
                }

                // The status follows the remaining signature count, as in the store-based
                // overload.
                if (Convert.ToInt32(ConvertFromBase64String(GetSigCount(cntName64))) > 0)
                    cnt.Status = CntStat.Signed;
                else
                    cnt.Status = CheckStatus(cntName64);
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return ConvertToBase64String("OK");
        }

        /// <summary>
        /// Удалить подпись из контейнера документов.
        /// Возвращается Base64 строковое представление объекта ошибки,
        /// начинающейся с "Ошибка." в случае ошибки или "OK".
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <param name="certData64">
        /// Содержимое сертификата, закодированное в Base64 формат
        /// </param>
        /// <param name="certPass64">
        /// Пароль доступа к сертификату, закодированный в Base64 формат
        /// </param>
        /// <returns>
        /// Возвращается Base64 строковое представление объекта ошибки,
        /// начинающейся с "Ошибка." в случае ошибки или "OK"
        /// </returns>
        public static string RemoveSignature2(string cntName64, string sigId64, string certData64, string certPass64)
        {
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");
            if (certData64 == "")
                return FormatErrorMessage("Не задано содержимое сертификата.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var sigId = ConvertFromBase64String(sigId64);
                var certPass = "";
                // A null password becomes empty; otherwise it is decoded from Base64.
                if (certPass64 != null)
                    certPass = ConvertFromBase64String(certPass64);

                var certData = Convert.FromBase64String(certData64);
                // Only the public part is needed, since the check is a thumbprint comparison.
                var cert = new X509Certificate2(certData, certPass, X509KeyStorageFlags.DefaultKeySet);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                var xadesService = new FirmaXadesNet.XadesService();
                foreach (var doc in xadesService.Load(xDoc))
                {
                    if (doc.XadesSignature.Signature.Id == sigId)
                    {
                        // A mismatching certificate stops the call with an error before anything
                        // is stored.
                        if (doc.XadesSignature.GetSigningCertificate().Thumbprint == cert.Thumbprint)
                        {
                            var Uri = ((Reference)doc.XadesSignature.Signature.SignedInfo.References[0]).Uri;
                            if (Uri == "#electronic-document")
                                doc.XadesSignature.GetSignatureElement().ParentNode.RemoveChild(doc.XadesSignature.GetSignatureElement());
                            else
                            {
                                var parent = doc.XadesSignature.GetSignatureElement().ParentNode.ParentNode;
                                parent.RemoveChild(doc.XadesSignature.GetSignatureElement().ParentNode);
                                if (parent.ChildNodes.Count == 0)
                                    parent.ParentNode.RemoveChild(parent);
                            }
                            cnt.InnerData = doc.Document.OuterXml;
                            break;
                        }
                        else
                            return FormatErrorMessage("Выбран неверный сертификат.");
                    }
                }
                // Here the status always comes from CheckStatus, which reports Signed while any
                // ds:Signature element remains.
                cnt.Status = CheckStatus(cntName64);
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return ConvertToBase64String("OK");
        }

        /// <summary>
        /// Проверить все подписи в контейнере документов.
        /// Возвращает Base64 строковое представление XML-файла со списком идентификаторов подписей проверенных в контейнере документов
        /// и результатом проверки ЭП для каждой подписи.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Оглавление проверенных подписей
        /// <list type="bullet">
        /// <item>
        /// &lt;root&gt;
        /// &lt;signature id=&quot;идентификатор подписи&quot; validation=&quot;результат проверки подписи&quot;/&gt;
        /// &lt;/root&gt;
        /// </item>
        /// <item>
        /// «id» - идентификатор подписи
        /// </item>
        /// <item>
        /// «validation» - результат проверки подписи: "Valid" - достоверная подпись; "Invalid" - недостоверная подпись
        /// </item>
        /// </list>
        /// </returns>
        public static string Validate(string cntName64)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                // Validation works on a parsed copy of the stored text; nothing is written back.
                var result_docs = new XmlDocument();
                result_docs.PreserveWhitespace = true;
                result_docs.LoadXml(cnt.InnerData);

                var xadesService = new FirmaXadesNet.XadesService();
                // Each signature Load finds gets one <signature> entry. A document without
                // signatures leaves "<root></root>", which becomes an empty result below.
                result = "<root>";
                foreach (var doc in xadesService.Load(result_docs))
                {
                    // Validation is done by the library per SignatureDocument, and only its valid
                    // or invalid outcome is reported.
                    var result_val = xadesService.Validate(doc);
                    if (result_val.IsValid)
                    {
                        // sign_type is 1 when the XAdES object Id contains "CounterSignature", and
                        // 0 otherwise. An entry looks like <signature id='S1' sign_type='0'
                        // validation='Valid'/>.
                        result += "<signature id='" + doc.XadesSignature.Signature.Id + 
                            "' sign_type='" + (doc.XadesSignature.XadesObject.Id.Contains("CounterSignature") ? "1" : "0") +
                            "' validation='Valid'/>";
                    }
                    else
                        result += "<signature id='" + doc.XadesSignature.Signature.Id + 
                            "' sign_type='" + (doc.XadesSignature.XadesObject.Id.Contains("CounterSignature") ? "1" : "0") +
                            "' validation='Invalid'/>";
                }
                result += "</root>";
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            // The Base64 of the empty string is itself empty, so a container without signatures
            // yields an empty string rather than an encoded empty root.
            if (result == "<root></root>")
                result = "";
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Проверить подпись в контейнере документов.
        /// Возвращает Base64 строковое представление результата проверки ЭП для указанной подписи.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Base64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <returns>
        /// Base64 строковое представление результата проверки ЭП для указанной подписи
        /// </returns>
        public static string ValidateSignature(string cntName64, string sigId64)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var sigId = ConvertFromBase64String(sigId64);

                var cnt = cs.GetCnt(cntName);

                var result_docs = new XmlDocument();
                result_docs.PreserveWhitespace = true;
                result_docs.LoadXml(cnt.InnerData);

                var xadesService = new FirmaXadesNet.XadesService();
                // Every signature is scanned, and the last one with a matching Id decides. With no
                // match the result stays the empty string.
                foreach (var doc in xadesService.Load(result_docs))
                {
                    if (doc.XadesSignature.Signature.Id == sigId)
                    {
                        var result_val = xadesService.Validate(doc);
                        if (result_val.IsValid)
                            result = ConvertToBase64String("Valid");
                        else
                            result = ConvertToBase64String("Invalid");
                    }
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }
        #endregion
        #region Cipher
        /// <summary>
        /// Зашифровать контейнер документов с помощью отпечатка выбранного в системе сертификатов
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="storeLocation">
        /// Расположение хранилищ сертификатов:
        ///  - «CurrentUser» - Параметры пользователя
        ///  - «LocalMachine» - Параметры компьютера
        /// </param>
        /// <param name="storeName">
        /// Имя хранилища сертификатов. Возможные имена:
        ///  - «AddressBook»
        ///  - «AuthRoot»
        ///  - «CertificateAuthority»
        ///  - «Disallowed»
        ///  - «My»
        ///  - «Root»
        ///  - «TrustedPeople»
        ///  - «TrustedPublisher»
        /// </param>
        /// <param name="flags">
        /// Режим доступа к хранилищу через перечисление OpenFlags
        ///  - OpenFlags.ReadOnly (0)
        ///  - OpenFlags.ReadWrite (1)
        ///  - OpenFlags.MaxAllowed (3)
        ///  - OpenFlags.OpenExistingOnly (4)
        ///  - OpenFlags.IncludeArchived (8)
        /// </param>
        /// <param name="multy">
        /// Режим выбора одиночного/множественного сертификата из возможных:
        ///  - Одиночный сертификат - X509SelectionFlag.SingleSelection (0)
        ///  - Множественный сертификат - X509SelectionFlag.MultiSelection (1)
        /// </param>
        /// <returns>
        /// Base64 строковое представление объекта ошибки, начинающейся с "Ошибка." или "OK"
        /// </returns>
        public static string EncryptContainer(string cntName64, string storeLocation, string storeName, int flags, int multy)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var storeLoc = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                var store = new X509Store(storeName, storeLoc);
                var storeFlags = (OpenFlags)flags;
                var selectFlags = (X509SelectionFlag)multy;

                store.Open(storeFlags);
                var filtered_certs = new X509Certificate2Collection();
                // Recipients are filtered for the DataEncipherment key usage and for validity. No
                // private key is required, since only their public keys are used.
                var tmp_store = new X509Certificate2Collection(store.Certificates
                                    .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                                    .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DataEncipherment, true)
                                    .Cast<X509Certificate2>()
                                    .OrderByDescending(c => String.IsNullOrEmpty(c.FriendlyName) ? c.GetNameInfo(X509NameType.SimpleName, false) : c.FriendlyName)
                                    .ToArray());
                foreach (X509Certificate2 cert in tmp_store)
                {
                    filtered_certs.Add(cert);
                }
                // Several certificates may be picked when multi-selection is allowed. Each one
                // gets its own wrapped copy of the content key below.
                var x509ColForSelected = X509Certificate2UI.SelectFromCollection(filtered_certs, "Выбор сертификата", "Выберите сертификат получателя для шифрования", selectFlags);
                store.Close();

                // Cancelling the picker returns an error and leaves the container unchanged.
                if (x509ColForSelected.Count == 0)
                {
                    return FormatErrorMessage("Сертификат получателя не выбран.");
                }
                else
                {
                    var cnt = cs.GetCnt(cntName);

                    var xDoc = new XmlDocument();
                    xDoc.PreserveWhitespace = true;
                    xDoc.LoadXml(cnt.InnerData);

                    // The document element is encrypted as a whole, signatures and attachments
                    // included.
                    var root = xDoc.DocumentElement;
                    // An empty root leaves the container unchanged, and the result is empty
                    // instead of OK.
                    if (root.ChildNodes.Count > 0)
                    {
                        // A random name ties the content key to its wrapped copies: it is the
                        // KeyInfoName of the EncryptedData and the CarriedKeyName of each
                        // EncryptedKey.
                        var keyName = Guid.NewGuid().ToString();
                        // RijndaelManaged with a 256-bit key keeps its default 128-bit block and
                        // CBC mode, which matches the AES-256-CBC method declared below. Key and
                        // IV are generated on first use.
                        var encryptionAlgorithm = new RijndaelManaged { KeySize = 256 };
                        var eXml = new EncryptedXml();
                        var encryptedData = new EncryptedData
                        {
                            Type = EncryptedXml.XmlEncElementUrl,
                            EncryptionMethod = new EncryptionMethod("http://www.w3.org/2001/04/xmlenc#aes256-cbc"),
                            KeyInfo = new KeyInfo()
                        };
                        // false encrypts the root element itself rather than only its content, so
                        // ReplaceElement later swaps the whole element out.
                        encryptedData.CipherData.CipherValue = eXml.EncryptData(root, encryptionAlgorithm, false);
                        encryptedData.KeyInfo.AddClause(new KeyInfoName(keyName));

                        foreach (var cert in x509ColForSelected)
                        {
                            // The cast requires an RSA public key exposed as
                            // RSACryptoServiceProvider. Any other key type throws, and the call
                            // returns an error without changing the store.
                            var encRsa = (RSACryptoServiceProvider)cert.PublicKey.Key;
                            // EncryptKey with false uses PKCS #1 v1.5 padding, matching the RSA
                            // 1.5 method on the key. Recipient holds the certificate serial
                            // number, which DecryptContainer uses to find the certificate.
                            var encryptedKey = new EncryptedKey
                            {
                                CipherData = new CipherData(EncryptedXml.EncryptKey(encryptionAlgorithm.Key, encRsa, false)),
                                EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url),
                                Recipient = cert.SerialNumber,
                                CarriedKeyName = keyName
                            };
                            // The serial is also set as the key's KeyInfoName. The decrypting side
                            // maps that name to a private key with AddKeyNameMapping.
                            encryptedKey.KeyInfo.AddClause(new KeyInfoName(encryptedKey.Recipient));
                            encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
                        }

                        // The root element is replaced by EncryptedData, so the stored document
                        // becomes that element alone. CheckStatus then reports Crypted, because no
                        // signature or applications element is visible.
                        EncryptedXml.ReplaceElement(root, encryptedData, false);

                        cnt.Status = CntStat.Crypted;
                        cnt.InnerData = xDoc.OuterXml;

                        result = ConvertToBase64String("OK");
                    }
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Зашифровать контейнер документов с помощью отпечатка файла, указанного по имени
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="certPathOrData64">
        /// Путь к файлу сертификата или содержимое сертификатов, закодированное в Base64 формат
        /// </param>
        /// <param name="flag">
        /// Если certPathOrData содержит путь к файлу, то 1, если содержат данные, то 0
        /// </param>
        /// <returns>
        /// Base64 строковое представление объекта ошибки, начинающейся с "Ошибка." или "OK"
        /// </returns>
        public static string EncryptContainer(string cntName64, string certPathOrData64, int flag)
        {
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            // One empty check serves both modes, and its message speaks of a path either way.
            if (certPathOrData64 == "")
                return FormatErrorMessage("Не указан путь к файлу сертификата.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cert = new X509Certificate2Collection();
                // With flag 1 the argument is a plain file path, not Base64.
                if (flag == 1)
                {
                    var pathCert = certPathOrData64;
                    cert.Add(new X509Certificate2(pathCert));
                }
                else
                {
                    // With any other flag the argument is Base64 of an XML list such as <root><c
                    // data='...'/></root>, where each child's data attribute holds a Base64
                    // certificate.
                    var pathCert = ConvertFromBase64String(certPathOrData64);
                    // This document does not preserve whitespace, so indentation between the
                    // children is dropped. Each remaining child must carry a data attribute.
                    var dataDoc = new XmlDocument();
                    dataDoc.LoadXml(pathCert);
                    foreach (XmlNode child in (dataDoc.GetElementsByTagName("root")[0] as XmlElement).ChildNodes)
                    {
                        var certData = Convert.FromBase64String(child.Attributes.GetNamedItem("data").Value);
                        // Import adds the decoded certificates to the collection; one entry may
                        // contribute several.
                        cert.Import(certData);
                    }
                }

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                var root = xDoc.DocumentElement;
                // As in the picker overload, an empty root is left alone.
                if (root.ChildNodes.Count > 0)
                {
                    var keyName = Guid.NewGuid().ToString();
                    var encryptionAlgorithm = new RijndaelManaged { KeySize = 256 };
                    var eXml = new EncryptedXml();
                    var encryptedData = new EncryptedData
                    {
                        Type = EncryptedXml.XmlEncElementUrl,
                        EncryptionMethod = new EncryptionMethod("http://www.w3.org/2001/04/xmlenc#aes256-cbc"),
                        KeyInfo = new KeyInfo()
                    };
                    encryptedData.CipherData.CipherValue = eXml.EncryptData(root, encryptionAlgorithm, false);
                    encryptedData.KeyInfo.AddClause(new KeyInfoName(keyName));

                    foreach (var item in cert)
                    {
                        // Every collected certificate must expose an RSA public key as
                        // RSACryptoServiceProvider.
                        var encRsa = (RSACryptoServiceProvider)item.PublicKey.Key;
                        var encryptedKey = new EncryptedKey
                        {
                            CipherData = new CipherData(EncryptedXml.EncryptKey(encryptionAlgorithm.Key, encRsa, false)),
                            EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url),
                            Recipient = item.SerialNumber,
                            CarriedKeyName = keyName
                        };
                        encryptedKey.KeyInfo.AddClause(new KeyInfoName(encryptedKey.Recipient));
                        encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
                    }

                    // Replacing the root makes the stored document consist of EncryptedData only.
                    EncryptedXml.ReplaceElement(root, encryptedData, false);

                    cnt.Status = CntStat.Crypted;
                    cnt.InnerData = xDoc.OuterXml;

                    return ConvertToBase64String("OK");
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            // Reached only when the root has no children: the result is an empty string rather
            // than OK.
            return "";
        }

        /// <summary>
        /// Расшифровать контейнера документов с помощью выбранного из системе сертификата
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление объекта ошибки, начинающейся с "Ошибка." или "OK"
        /// </returns>
        public static string DecryptContainer(string cntName64)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var status = CheckStatus(cntName64);
                // Only Crypted containers may be decrypted.
                if (status != CntStat.Crypted)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                var decrypted = false;
                // Walks the first KeyInfo element in document order. For the layout
                // EncryptContainer writes, that is the one inside EncryptedData. Its EncryptedKey
                // children are matched by exact qualified name.
                foreach (XmlNode child in xDoc.GetElementsByTagName("KeyInfo")[0].ChildNodes)
                {
                    if (child.Name == "EncryptedKey")
                    {
                        // Recipient is the serial number written at encryption time; an
                        // EncryptedKey without it makes this line throw.
                        var recipient = child.Attributes.GetNamedItem("Recipient").Value;

                        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        store.Open(OpenFlags.ReadOnly);
                        // Searches CurrentUser\My by serial with validOnly false, so an expired
                        // certificate still qualifies as long as its private key is present.
                        var collection = store.Certificates.Find(X509FindType.FindBySerialNumber, recipient, false);
                        store.Close();

                        if (collection.Count == 0)
                        {
                            // сертификата этого получателя нет, пробуем следующего
                            continue;
                        }
                        else if (collection.Count > 0)
                        {
                            // The first certificate found for the serial is copied and used.
                            var cert = new X509Certificate2(collection[0]);
                            if (cert != null)
                            {
                                RSA key;
                                try
                                {
                                    // Legacy CryptoAPI keys come through PrivateKey. When that is
                                    // null or throws, GetRSAPrivateKey is used and cast to RSACng.
                                    // A key that fits neither throws to the outer catch.
                                    key = (RSACryptoServiceProvider)cert.PrivateKey;
                                    if (key == null)
                                        key = (RSACng)RSACertificateExtensions.GetRSAPrivateKey(cert);
                                }
                                catch
                                {
                                    key = (RSACng)RSACertificateExtensions.GetRSAPrivateKey(cert);
                                }
                                var serial = cert.SerialNumber;

                                // AddKeyNameMapping binds the serial to the private key, so
                                // EncryptedXml can unwrap the EncryptedKey named by that serial.
                                // Recipient limits it to keys addressed to this serial.
                                var eXml = new EncryptedXml(xDoc);
                                eXml.AddKeyNameMapping(serial, key);
                                eXml.Recipient = serial;
                                // DecryptDocument replaces the EncryptedData element in xDoc with
                                // the decrypted XML. A failure here is not retried with the next
                                // recipient; it ends the call with an error.
                                eXml.DecryptDocument();
                                decrypted = true;
                                break;
                            }
                        }
                    }
                }
                // No EncryptedKey matched a certificate in the store, so the content stays
                // encrypted.
                if (!decrypted)
                    return FormatErrorMessage("Сертификат для расшифрования документа не найден.");

                // An XML declaration is prepended when missing, so the text reads as a complete
                // XML document before the transform.
                var preOuterXml = "";
                if (xDoc.OuterXml.Contains("<?xml") || xDoc.OuterXml.Contains("<!--?xml"))
                    preOuterXml = xDoc.OuterXml;
                else
                    preOuterXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xDoc.OuterXml;

                // The edoc_transform resource is loaded as an XmlDocument, then compiled through a
                // reader over its text.
                var xsltDoc = new XmlDocument();
                xsltDoc.LoadXml(Properties.Resources.edoc_transform);

                var xslt = new XslCompiledTransform();
                using (var reader = XmlReader.Create(new StringReader(xsltDoc.InnerXml)))
                    xslt.Load(reader);

                // A StringWriter reports UTF-16 as its encoding, so any XML declaration the
                // transform writes names UTF-16, even though the text is stored and sent as UTF-8.
                var writer = new StringWriter();
                using (var reader = XmlReader.Create(new StringReader(preOuterXml)))
                    xslt.Transform(reader, null, writer);

                preOuterXml = writer.ToString();

                // Every occurrence of "UTF-16" or "utf-16" in the output becomes "UTF-8". This
                // rewrites the declaration's encoding, and also matching text anywhere in the
                // content.
                cnt.InnerData = preOuterXml.Replace("UTF-16", "UTF-8").Replace("utf-16", "UTF-8");

                // Status is computed after the new content is stored, since CheckStatus reads
                // InnerData. The container comes out Signed, Filled or Clean, depending on the
                // decrypted XML.
                cnt.Status = CheckStatus(cntName64);
                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Расшифровать контейнер с помощью Base64 содержимого сертификата и пароля из Base64 представления
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="certData64">
        /// Содержимое сертификата, закодированное в Base64 формат
        /// </param>
        /// <param name="certPass64">
        /// Пароль доступа к сертификату, закодированный в Base64 формат
        /// </param>
        /// <returns>
        /// Base64 строковое представление объекта ошибки, начинающейся с "Ошибка." или "OK"
        /// </returns>
        public static string DecryptContainer(string cntName64, string certData64, string certPass64)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");
            if (certData64 == "")
                return FormatErrorMessage("Не задано содержимое сертификата.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status != CntStat.Crypted)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var certPass = "";
                if (certPass64 != null)
                    certPass = ConvertFromBase64String(certPass64);

                var certData = Convert.FromBase64String(certData64);
                // Exportable and the password let a PFX supply its own private key.
                var cert = new X509Certificate2(certData, certPass, X509KeyStorageFlags.Exportable);

                if (cert != null)
                {
                    // Without a private key in the data, CurrentUser\My is searched by thumbprint
                    // among validated certificates. No match throws when the empty result is
                    // indexed.
                    if (!cert.HasPrivateKey)
                    {
                        var CertStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        CertStore.Open(OpenFlags.ReadOnly);
                        cert = new X509Certificate2(CertStore.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, true)[0]);
                        CertStore.Close();
                        if (cert == null)
                        {
                            return FormatErrorMessage("Сертификат не найден.");
                        }
                        else
                        {
                            if (!cert.HasPrivateKey)
                            {
                                return FormatErrorMessage("Сертификат не содержит личный ключ для создания ЕЦП.");
                            }
                        }
                    }

                    var cnt = cs.GetCnt(cntName);

                    var xDoc = new XmlDocument();
                    xDoc.PreserveWhitespace = true;
                    xDoc.LoadXml(cnt.InnerData);

                    var decrypted = false;
                    foreach (XmlNode child in xDoc.GetElementsByTagName("KeyInfo")[0].ChildNodes)
                    {
                        if (child.Name == "EncryptedKey")
                        {
                            var recipient = child.Attributes.GetNamedItem("Recipient").Value;
                            // Serial strings are compared exactly. EncryptContainer wrote them
                            // from the same SerialNumber property, so a certificate matches its
                            // own EncryptedKey.
                            if (recipient != cert.SerialNumber)
                            {
                                // ключ зашифрован для другого получателя, пробуем следующий
                                continue;
                            }

                            // GetRSAPrivateKey covers both CryptoAPI and CNG keys, so no separate
                            // legacy attempt is made here.
                            var key = RSACertificateExtensions.GetRSAPrivateKey(cert);

                            var serial = cert.SerialNumber;

                            var eXml = new EncryptedXml(xDoc);
                            eXml.AddKeyNameMapping(serial, key);
                            eXml.Recipient = serial;
                            eXml.DecryptDocument();
                            decrypted = true;
                            break;
                        }
                    }
                    // The message differs from the store overload because the supplied certificate
                    // is not among the recipients.
                    if (!decrypted)
                        return FormatErrorMessage("Сертификат для расшифрования документа не подходит.");
                    var preOuterXml = "";
                    if (xDoc.OuterXml.Contains("<?xml") || xDoc.OuterXml.Contains("<!--?xml"))
                        preOuterXml = xDoc.OuterXml;
                    else
                        preOuterXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xDoc.OuterXml;

                    var xsltDoc = new XmlDocument();
                    xsltDoc.LoadXml(Properties.Resources.edoc_transform);

                    var xslt = new XslCompiledTransform();
                    using (var reader = XmlReader.Create(new StringReader(xsltDoc.InnerXml)))
                        xslt.Load(reader);

                    var writer = new StringWriter();
                    using (var reader = XmlReader.Create(new StringReader(preOuterXml)))
                        xslt.Transform(reader, null, writer);

                    preOuterXml = writer.ToString();

                    // Same encoding rewrite as the store overload after the XSLT output.
                    cnt.InnerData = preOuterXml.Replace("UTF-16", "UTF-8").Replace("utf-16", "UTF-8");

                    // Status is derived from the freshly stored decrypted content.
                    cnt.Status = CheckStatus(cntName64);
                    result = ConvertToBase64String("OK");
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }
        #endregion
        #region Compression
        /// <summary>
        /// Сжать контейнер документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление результата в случае успеха - "OK", в случае ошибки - объекта ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string Compress(string cntName64)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var status = CheckStatus(cntName64);
                // Only already compressed containers are refused; Crypted and Signed ones may be
                // compressed as well.
                if (status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var str = cnt.InnerData;
                // The text is compressed as UTF-8 bytes, the encoding Decompress reads back.
                var data = Encoding.UTF8.GetBytes(str);

                using (MemoryStream ms = new MemoryStream())
                {
                    // Inside this block cs is the GZipStream, not the container store. Disposing
                    // it before ms.ToArray writes the last compressed block and the GZip footer.
                    // ToArray still works after the MemoryStream was closed with it.
                    using (GZipStream cs = new GZipStream(ms, CompressionMode.Compress))
                    {
                        cs.Write(data, 0, data.Length);
                    }

                    // Stored as Base64 text of the GZip bytes, the form that LoadContainer,
                    // UploadContainer and CheckStatus recognize as Compressed.
                    var data_str = Convert.ToBase64String(ms.ToArray());
                    cnt.InnerData = data_str;
                }

                // Status is set directly; CheckStatus would reach the same result from the stored
                // Base64.
                cnt.Status = CntStat.Compressed;
                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Распаковать контейнер документов.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление результата в случае успеха - "OK", в случае ошибки - объекта ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string Decompress(string cntName64)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var status = CheckStatus(cntName64);
                // Only Compressed containers may be decompressed.
                if (status != CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                // Stored data is Base64 text, so it is decoded to the GZip bytes first.
                var data = Convert.FromBase64String(cnt.InnerData);
                using (var ms = new MemoryStream(data))
                {
                    using (var gs = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        // Here cs is the StreamReader. It reads UTF-8 by default, matching the
                        // encoding Compress used.
                        using (var cs = new StreamReader(gs))
                        {
                            var str = cs.ReadToEnd();
                            cnt.InnerData = str;
                        }
                    }
                }

                // Recomputed after the XML is stored back, so the status reflects the restored
                // content.
                cnt.Status = CheckStatus(cntName64);
                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }
        #endregion
        #region Queries
        /// <summary>
        /// Получить количество вложений в контейнере документов
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление результата в случае успеха - целое число
        /// </returns>
        public static string GetDocCount(string cntName64)
        {
            // Starts at "0", so every failure, a missing container or non-XML content included,
            // returns the Base64 of "0" instead of an error.
            var result = "0";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var data = new XmlDocument();
                data.PreserveWhitespace = true;
                data.LoadXml(cnt.InnerData);
                // ChildNodes counts text nodes too, so an applications element holding only a
                // newline counts 1. When the element is missing, the null-conditional gives null
                // and the fallback "0" is used.
                result = (!string.IsNullOrEmpty(data.GetElementsByTagName("applications")[0]?.ChildNodes.Count.ToString()) ? data.GetElementsByTagName("applications")[0]?.ChildNodes.Count.ToString() : "0");
            }
            catch
            {
                // Errors are swallowed and reported as "0".
                return ConvertToBase64String(result);
            }
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Получить количество подписей в контейнере документов
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление результата в случае успеха - целое число
        /// </returns>
        public static string GetSigCount(string cntName64)
        {
            var result = "0";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var data = new XmlDocument();
                data.PreserveWhitespace = true;
                data.LoadXml(cnt.InnerData);

                var xadesService = new FirmaXadesNet.XadesService();
                // The count is the number of SignatureDocument entries Load returns for the stored
                // XML.
                result = xadesService.Load(data).Length.ToString();
            }
            catch
            {
                // Any failure, including XML that cannot be parsed, yields "0".
                return ConvertToBase64String(result);
            }
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Получить количество встречных подписей документа в контейнере документов
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="docName64">
        /// Base64 строковое представление имени вложения в контейнере
        /// </param>
        /// <returns>
        /// Base64 строковое представление результата в случае успеха - целое число
        /// </returns>
        public static string GetDocSigCount(string cntName64, string docName64)
        {
            var result = "0";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (docName64 == "")
                return FormatErrorMessage("Не указано имя вложения.");

            try
            {
                var status = CheckStatus(cntName64);
                // Blocked states return "0" instead of an error.
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return ConvertToBase64String(result);

                var cntName = ConvertFromBase64String(cntName64);
                var docName = ConvertFromBase64String(docName64);

                // Only these four extensions are inspected, compared case-sensitively, so "a.PDF"
                // counts as unsupported and returns "0".
                if (Path.GetExtension(docName) == ".xml" ||
                    Path.GetExtension(docName) == ".pdf" ||
                    Path.GetExtension(docName) == ".docx" ||
                    Path.GetExtension(docName) == ".xlsx")
                {
                    var cnt = cs.GetCnt(cntName);

                    var doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(cnt.InnerData);

                    if (doc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    {
                        for (int i = 0; i < doc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                        {
                            var root = doc.GetElementsByTagName("applications")[0];

                            var node = root.ChildNodes[i].ChildNodes[0];
                            if (node.NodeType != XmlNodeType.Whitespace)
                            {
                                if (node.Attributes.GetNamedItem("download")?.InnerText == docName)
                                {
                                    // The attachment payload is decoded and written to the temp
                                    // folder under its own file name, overwriting a file of that
                                    // name there.
                                    var Doc = Convert.FromBase64String(node.Attributes[@"href"].Value.Split(',')[1]);
                                    var fileSave = Path.GetTempPath() + "\\" + Path.GetFileName(docName);
                                    File.WriteAllBytes(fileSave, Doc);
                                    if (Path.GetExtension(docName) == ".pdf")
                                    {
                                        // For PDF the count is TotalRevisions from iTextSharp's
                                        // AcroFields.
                                        var read = new iTextSharp.text.pdf.PdfReader(fileSave);
                                        result = read.AcroFields.TotalRevisions.ToString();
                                        read.Close();
                                    }
                                    else if (Path.GetExtension(docName) == ".docx" || Path.GetExtension(docName) == ".xlsx")
                                    {
                                        // For Office packages the count is the number of package
                                        // digital signatures. The package is closed in finally,
                                        // even when reading fails.
                                        var pack = Package.Open(fileSave);
                                        try
                                        {
                                            var pdsm = new PackageDigitalSignatureManager(pack);
                                            result = pdsm.Signatures.Count.ToString();
                                        }
                                        finally
                                        {
                                            pack.Close();
                                        }
                                    }
                                    else if (Path.GetExtension(docName) == ".xml")
                                    {
                                        // For XML attachments the count is the number of XAdES
                                        // signatures Load finds in the file.
                                        var xDoc = new XmlDocument();
                                        xDoc.PreserveWhitespace = true;
                                        xDoc.Load(fileSave);

                                        var xadesService = new FirmaXadesNet.XadesService();
                                        result = xadesService.Load(xDoc).Length.ToString();

                                        xDoc = null;
                                    }

                                    // The temp copy is deleted once counting has finished without
                                    // an exception.
                                    if (File.Exists(fileSave))
                                        File.Delete(fileSave);
                                }
                            }
                        }
                    }
                }
                else
                    return ConvertToBase64String(result);
            }
            catch (Exception er)
            {
                // Every exception yields "0".
                return ConvertToBase64String(result);
            }
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Получить список вложений в контейнере документов
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление результата в случае успеха - список вложений или объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetDocList(string cntName64)
        {
            var result = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var data = new XmlDocument();
                data.PreserveWhitespace = true;
                data.LoadXml(cnt.InnerData);

                // No entries gives the empty string, not an empty <docs> element.
                if (data.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                {
                    var list = "<docs>";

                    for (int i = 0; i < data.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                    {

                        // Whitespace nodes directly inside applications are skipped here, so
                        // pretty-printed lists are accepted.
                        if (data.GetElementsByTagName("applications")[0].ChildNodes[i].NodeType != XmlNodeType.Whitespace)
                        {
                            // The entry's first a element supplies name and size.
                            var child = data.GetElementsByTagName("applications")[0].ChildNodes[i] as XmlElement;
                            // SecurityElement.Escape turns quotes, apostrophes, <, > and & into
                            // entities, so O'Neil.pdf becomes O&apos;Neil.pdf and stays inside its
                            // attribute. Output looks like <docs><doc name='a.pdf' size='1024'
                            // /></docs>.
                            list += "<doc name='" + System.Security.SecurityElement.Escape(child.GetElementsByTagName("a")[0].Attributes.GetNamedItem("download")?.InnerText) + "' size='" + child.GetElementsByTagName("a")[0].Attributes.GetNamedItem("size")?.InnerText + "' />";
                        }
                    }
                    list += "</docs>";

                    result = ConvertToBase64String(list);
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить список подписей в контейнере документов
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление результата в случае успеха - список подписей или объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetSigList(string cntName64)
        {
            var result = "";
            var list = "";
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var data = new XmlDocument();
                data.PreserveWhitespace = true;
                data.LoadXml(cnt.InnerData);

                var xadesService = new FirmaXadesNet.XadesService();
                var xadesNodes = xadesService.Load(data);
                // With no signatures the list stays empty, and the result is an empty string.
                if (xadesNodes.Length > 0)
                {
                    list = "<root>";
                    // sig_algo_oid is always the OID that CryptoConfig maps from "RSA", whatever
                    // sig_algo says. cert is the Base64 DER of the signing certificate.
                    foreach (var doc in xadesNodes)
                    {
                        var Hash = "";
                        // Only the first reference's digest method URI is kept. Its part after the
                        // last '#' goes to CryptoConfig.MapNameToOID, which returns null for
                        // unknown names, and null is written as empty.
                        foreach (Reference r in ((SignedXml)doc.XadesSignature).SignedInfo.References)
                        {
                            Hash = r.DigestMethod;
                            break;
                        }

                        // digest holds the Base64 of the SignatureValue. child_id is the content
                        // reference URI with "#SignatureValue" replaced by "Signature". createtime
                        // is the signing time formatted with the current culture, and timestamp is
                        // the text of the first encapsulated timestamp, or empty.
                        list = list + "<signature id='" + ((SignedXml)doc.XadesSignature).Signature.Id
                            + "' sign_type='" + (doc.XadesSignature.XadesObject.Id.Contains("CounterSignature") ? "1" : "0")
                            + "' child_id='" + doc.XadesSignature.GetContentReference().Uri.Replace("#SignatureValue", "Signature")
                            + "' digest='" + Convert.ToBase64String(((SignedXml)doc.XadesSignature).SignatureValue)
                            + "' createtime='" + String.Format("{0}", doc.XadesSignature.XadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime) 
                            + "' timestamp='" + ((doc.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Count > 0) ? 
                                        doc.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection[0].EncapsulatedTimeStamp.GetXml().InnerText : "") 
                            + "' hash_algo='" + Hash 
                            + "' hash_algo_oid='" + CryptoConfig.MapNameToOID(Hash.Substring(Hash.LastIndexOf('#') + 1)) 
                            + "' sig_algo='" + ((SignedXml)doc.XadesSignature).SignedInfo.SignatureMethod 
                            + "' sig_algo_oid='" + CryptoConfig.MapNameToOID("RSA") 
                            + "' cert='" + Convert.ToBase64String(doc.XadesSignature.GetSigningCertificate().GetRawCertData()) + "' />";
                    }

                    list += "</root>";
                }

                result = ConvertToBase64String(list);
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить список подписантов вложения в контейнере документов.
        /// При удачном завершении возвращает Base64 строку "OK", в случае ошибки возвращает Base64 представление объекта ошибки.
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <param name="docName64">
        /// Base64 строковое представление имени вложения
        /// </param>
        /// <returns>
        /// Base64 строковое представление списка лиц с ошибкой или объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetDocSigners(string cntName64, string docName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (docName64 == "")
                return FormatErrorMessage("Не указано имя вложения.");

            try
            {
                var status = CheckStatus(cntName64);
                // Blocked states return an error here, unlike GetDocSigCount, which returns "0".
                if (status == CntStat.Crypted || status == CntStat.Compressed)
                    return FormatErrorMessage("Текущий статус контейнера не позволяет выполнить операцию.");

                var cntName = ConvertFromBase64String(cntName64);
                var docName = ConvertFromBase64String(docName64);

                // Unsupported extensions skip all of this and return the empty string.
                if (Path.GetExtension(docName) == ".xml" ||
                    Path.GetExtension(docName) == ".pdf" ||
                    Path.GetExtension(docName) == ".docx" ||
                    Path.GetExtension(docName) == ".xlsx")
                {
                    var cnt = cs.GetCnt(cntName);

                    var doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(cnt.InnerData);

                    if (doc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    {
                        for (int i = 0; i < doc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                        {
                            var root = doc.GetElementsByTagName("applications")[0];

                            var node = root.ChildNodes[i].ChildNodes[0];
                            if (node.NodeType != XmlNodeType.Whitespace)
                            {
                                if (node.Attributes.GetNamedItem("download")?.InnerText == docName)
                                {
                                    // response stays empty when the attachment has no signatures,
                                    // so the result is empty too.
                                    var response = "";
                                    var Doc = Convert.FromBase64String(node.Attributes[@"href"].Value.Split(',')[1]);
                                    var fileSave = Path.GetTempPath() + "\\" + Path.GetFileName(docName);
                                    File.WriteAllBytes(fileSave, Doc);
                                    if (Path.GetExtension(docName) == ".pdf")
                                    {
                                        var read = new iTextSharp.text.pdf.PdfReader(fileSave);
                                        var af = read.AcroFields;
                                        if (af.TotalRevisions > 0)
                                        {
                                            response = "<root>";
                                            // For PDF, the signature field names are sorted first,
                                            // so signers are listed in name order.
                                            var names = af.GetSignatureNames();
                                            names.Sort();
                                            foreach (string name in names)
                                            {
                                                // Each field is verified in order to reach its
                                                // signing certificate, whose subject DN is listed.
                                                var pkcs7 = af.VerifySignature(name);
                                                response += "<signer>" + (pkcs7.SigningCertificate.SubjectDN).ToString() + "</signer>";
                                            }
                                            response += "</root>";
                                        }
                                        read.Close();
                                        result = ConvertToBase64String(response);
                                    }
                                    else if (Path.GetExtension(docName) == ".docx" || Path.GetExtension(docName) == ".xlsx")
                                    {
                                        var pack = Package.Open(fileSave);
                                        try
                                        {
                                            var pdsm = new PackageDigitalSignatureManager(pack);

                                            if (pdsm.Signatures.Count > 0)
                                            {
                                                response = "<root>";
                                                foreach (var sig in pdsm.Signatures)
                                                {
                                                    // Office package signers are listed by certificate
                                                    // subject, in the order the manager returns them.
                                                    response += "<signer>" + sig.Signer.Subject + "</signer>";
                                                }
                                                response += "</root>";
                                            }
                                        }
                                        finally
                                        {
                                            pack.Close();
                                        }
                                        result = ConvertToBase64String(response);
                                    }
                                    else if (Path.GetExtension(docName) == ".xml")
                                    {
                                        var xDoc = new XmlDocument();
                                        xDoc.PreserveWhitespace = true;
                                        xDoc.Load(fileSave);

                                        var xadesService = new FirmaXadesNet.XadesService();
                                        SignatureDocument[] xadesNodes = xadesService.Load(xDoc);
                                        if (xadesNodes.Length > 0)
                                        {
                                            response = "<root>";
                                            foreach (var cert in xadesNodes)
                                            {
                                                // XML attachment signers are listed by the subject
                                                // of each XAdES signing certificate.
                                                response += "<signer>" + cert.XadesSignature.GetSigningCertificate().Subject + "</signer>";
                                            }
                                            response += "</root>";

                                        }

                                        result = ConvertToBase64String(response);
                                    }


                                    // The temp copy is removed after the signer list has been
                                    // built.
                                    if (File.Exists(fileSave))
                                        File.Delete(fileSave);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить, был ли контейнер документов зашифрован
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление результата в случае успеха - True или False в случае если контейнер был зашифрован или нет
        /// или объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string IsEncrypted(string cntName64)
        {
            var result = false;
            if (cntName64 == "")
                return FormatErrorMessage("Не указано имя документа.");

            try
            {
                var cntName = ConvertFromBase64String(cntName64);

                var cnt = cs.GetCnt(cntName);

                var data = new XmlDocument();
                data.PreserveWhitespace = true;
                // The content must parse as XML, so a compressed container ends with an error
                // rather than False.
                data.LoadXml(cnt.InnerData);
                // True only when an EncryptedData element with child nodes exists; bool.ToString
                // gives "True" or "False".
                result = data.GetElementsByTagName("EncryptedData")[0]?.ChildNodes.Count > 0;
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return ConvertToBase64String(result.ToString());
        }

        /// <summary>
        /// Получить статус контейнера документов
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Статус контейнера документов. См. таблицу статусов контейнеров документов.
        /// </returns>
        public static CntStat CheckStatus(string cntName64)
        {
            var result = CntStat.NotDefined;
            // Returns NotDefined for an empty or "undefined" name without touching the store.
            if (cntName64 == "" || cntName64 == "undefined")
                return result;

            // There is no try here. A missing container, malformed XML or bad Base64 throws to the
            // caller, and callers in this class call it inside their own try.
            var cntName = ConvertFromBase64String(cntName64);

            var cnt = cs.GetCnt(cntName);

            // Same detection as LoadContainer, but without the e-doc test: any XML lacking all
            // three markers is Clean.
            if (cnt.InnerData.Contains("<?xml") || cnt.InnerData.Contains("<!--?xml"))
            {
                var xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(cnt.InnerData);

                // Order decides ties: a signature wins over attachments, and attachments win over
                // encryption.
                if (xDoc.GetElementsByTagName("ds:Signature")[0]?.ChildNodes.Count > 0)
                    result = CntStat.Signed;
                else if (xDoc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    result = CntStat.Filled;
                else if (xDoc.GetElementsByTagName("EncryptedData")[0]?.ChildNodes.Count > 0)
                    result = CntStat.Crypted;
                else
                    result = CntStat.Clean;
            }
            else
            {
                // Non-XML content must be Base64 of a GZip stream to count as Compressed.
                var data = Convert.FromBase64String(cnt.InnerData);
                var x = new byte[2];
                using (var stream = new MemoryStream(data))
                {
                    stream.Position = 0;
                    int to_read = stream.Read(x, 0, 2);
                    if (to_read > 0)
                    {
                        // Anything other than the GZip signature leaves NotDefined, which most
                        // callers treat as an allowed state.
                        if (Encoding.UTF7.GetString(x) == "\u001F\u008B")
                        {
                            result = CntStat.Compressed;
                        }
                        else
                            result = CntStat.NotDefined;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Получить статус контейнера документов
        /// </summary>
        /// <param name="cntName64">
        /// Base64 строковое представление имени контейнера
        /// </param>
        /// <returns>
        /// Base64 строковое представление статуса контейнера в виде строки из таблицы статусов контейнеров документов в случае успеха,
        /// в случае ошибки возвращается объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetStatus(string cntName64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");

            try
            {
                // Returns the enum name, for example the Base64 of "Filled". A missing container
                // surfaces as the exception's message.
                result = CheckStatus(cntName64).ToString();
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Очистить хранилище документов
        /// </summary>
        /// <returns>
        /// Base64 строковое представление "OK" в случае успеха, иначе в случае ошибки - объекта ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string ClearAll()
        {
            var result = "";

            try
            {
                // Removes every container at once; names held by callers become invalid
                // afterwards.
                cs.Clear();
                result = ConvertToBase64String("OK");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }
        #endregion
        #region Certificates
        /// <summary>
        /// Получить Base64 строковое представление содержимого сертификата, выбранного из системе сертификатов
        /// </summary>
        /// <param name="storeLocation">
        /// Расположение хранилищ сертификатов:
        ///  - «CurrentUser» - Параметры пользователя
        ///  - «LocalMachine» - Параметры компьютера
        /// </param>
        /// <param name="storeName">
        /// Имя хранилища сертификатов. Возможные имена:
        ///  - «AddressBook»
        ///  - «AuthRoot»
        ///  - «CertificateAuthority»
        ///  - «Disallowed»
        ///  - «My»
        ///  - «Root»
        ///  - «TrustedPeople»
        ///  - «TrustedPublisher»
        /// </param>
        /// <param name="flags">
        /// Режим доступа к хранилищу через перечисление OpenFlags
        ///  - OpenFlags.ReadOnly (0)
        ///  - OpenFlags.ReadWrite (1)
        ///  - OpenFlags.MaxAllowed (3)
        ///  - OpenFlags.OpenExistingOnly (4)
        ///  - OpenFlags.IncludeArchived (8)
        /// </param>
        /// <returns>
        /// Base64 строковое представление содержимого сертификата в случае успеха, в случае ошибки объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetCertificate(string storeLocation, string storeName, int flags)
        {
            var result = "";
            try
            {
                var storeLoc = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                var store = new X509Store(storeName, storeLoc);
                var storeFlags = (OpenFlags)flags;
                // Always single selection, whatever the caller wants.
                var selectFlags = X509SelectionFlag.SingleSelection;

                store.Open(storeFlags);

                // Offers certificates that are time-valid, match the key-usage filter for the
                // combined DataEncipherment, NonRepudiation and DigitalSignature flags, and pass
                // validation. They are sorted by the fifth extension's OID, then by simple name,
                // both descending. No private key is required.
                var x509ColForSignature = X509Certificate2UI.SelectFromCollection(
                                    new X509Certificate2Collection(
                                                        store.Certificates
                                    .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                                    .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true)
                                    .Cast<X509Certificate2>()
                                    .OrderByDescending(c => c.Extensions.Count > 4 ? c.Extensions[4].Oid.Value : "")
                                    .ThenByDescending(c => c.GetNameInfo(X509NameType.SimpleName, false))
                                    .ToArray()), "Выбор сертификата", "Выберите сертификат", selectFlags);

                if (x509ColForSignature.Count == 0)
                {
                    return FormatErrorMessage("Сертификат не выбран.");
                }
                else
                {
                    var certCertificate = x509ColForSignature[0];
                    // Returns the DER bytes as plain Base64, not wrapped by ConvertToBase64String,
                    // so callers decode once to get the certificate.
                    result = Convert.ToBase64String(certCertificate.GetRawCertData());
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить Base64 строковое представление содержимого произвольного локального сертификата
        /// </summary>
        /// <param name="certPath64">
        /// Путь к файлу сертификата на локальном диске
        /// </param>
        /// <returns>
        /// Base64 строковое представление содержимого сертификата в случае успеха, в случае ошибки объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetCertificate(string certPath64)
        {
            var result = "";
            if (certPath64 == "")
                return FormatErrorMessage("Не указан путь к файлу сертификата.");

            try
            {
                // The argument is used directly as a file path. For a PFX only the public
                // certificate bytes are returned.
                var cert = new X509Certificate2(certPath64);
                result = Convert.ToBase64String(cert.GetRawCertData());
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Получить Base64 строковое представление содержимого произвольного локального сертификата
        /// </summary>
        /// <param name="cntName64">
        /// Базовое64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Базовое64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <returns>
        /// Base64 строковое представление содержимого сертификата в случае успеха, в случае ошибки объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetCertificate(string cntName64, string sigId64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                // Allowed only for Signed, Filled or Clean content.
                if (status != CntStat.Crypted && status != CntStat.Compressed && status != CntStat.NotDefined)
                {
                    var cntName = ConvertFromBase64String(cntName64);
                    var sigId = ConvertFromBase64String(sigId64);

                    var cnt = cs.GetCnt(cntName);

                    var xadesService = new FirmaXadesNet.XadesService();
                    using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cnt.InnerData)))
                    {
                        // Loads from a UTF-8 stream of the stored text rather than from a parsed
                        // XmlDocument.
                        SignatureDocument[] xadesNodes = xadesService.Load(stream);
                        if (xadesNodes.Length > 0)
                        {
                            foreach (var doc in xadesNodes)
                            {
                                if (doc.XadesSignature.Signature.Id == sigId)
                                {
                                    // This is already Base64 of the DER bytes, and the return
                                    // below wraps it once more, so the caller decodes twice to
                                    // reach the bytes.
                                    result = Convert.ToBase64String(doc.XadesSignature.GetSigningCertificate().GetRawCertData());
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            if (result == "<root></root>")
                result = "";
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Получить Base64 строковое представление информации о объекте штампа
        /// </summary>
        /// <param name="cntName64">
        /// Базовое64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Базовое64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <returns>
        /// Base64 строковое представление содержимого типа Info.Timestamp из BouncyCastle в случае успеха,
        /// в случае ошибки объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetStampInfo(string cntName64, string sigId64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status != CntStat.Crypted && status != CntStat.Compressed && status != CntStat.NotDefined)
                {
                    var cntName = ConvertFromBase64String(cntName64);
                    var sigId = ConvertFromBase64String(sigId64);

                    var cnt = cs.GetCnt(cntName);

                    var xadesService = new FirmaXadesNet.XadesService();
                    using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cnt.InnerData)))
                    {
                        SignatureDocument[] xadesNodes = xadesService.Load(stream);
                        if (xadesNodes.Length > 0)
                        {
                            foreach (var doc in xadesNodes)
                            {
                                // Needs both a matching Id and at least one signature timestamp.
                                // Otherwise result stays empty, and the call returns an empty
                                // string.
                                if (doc.XadesSignature.Signature.Id == sigId
                                    && doc.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Count > 0)
                                {
                                    // The first encapsulated timestamp's raw PKI data is parsed as
                                    // a timestamp token.
                                    var stTST = new TimeStampToken(doc.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection[0].EncapsulatedTimeStamp.PkiData);

                                    result = "<root>";
                                    // BytesToHexString renders the serial as uppercase hex without
                                    // separators.
                                    result = result + "<timestamp serial_number='" + BytesToHexString(stTST.SerialNumber) + "' ";
                                    // Times are converted to UTC and written as day.month.year
                                    // hours:minutes:seconds followed by GMT. The quoted colons are
                                    // literal, so the culture's time separator is not used.
                                    result = result + "created='" + string.Format("{0:dd.MM.yyyy HH':'mm':'ss 'GMT'}", stTST.Time.ToUniversalTime()) + "' ";
                                    // data_hash is the message imprint carried in the token, in
                                    // the same hex form.
                                    result = result + "data_hash='" + BytesToHexString(stTST.HashedMessage) + "'>";
                                    // TSA details come from the token's TSA information: issuer
                                    // name, issuer serial, subject and validity bounds.
                                    result = result + "<TSA issuer_name='" + stTST.TsaInformation.TsaCertIssuerName.Name + "' ";
                                    result = result + "issuer_serial='" + BytesToHexString(stTST.TsaInformation.TsaCertSerialNumber) + "' ";
                                    result = result + "tsa_name='" + stTST.TsaInformation.TsaCert.Subject + "' ";
                                    result = result + "tsa_from_date='" + string.Format("{0:dd.MM.yyyy HH':'mm':'ss 'GMT'}", stTST.TsaInformation.TsaCert.NotBefore.ToUniversalTime()) + "' ";
                                    // The validity bounds use the same UTC format as the creation
                                    // time.
                                    result = result + "tsa_to_date='" + string.Format("{0:dd.MM.yyyy HH':'mm':'ss 'GMT'}", stTST.TsaInformation.TsaCert.NotAfter.ToUniversalTime()) + "'/></timestamp></root>";
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            if (result == "<root></root>")
                result = "";
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Получить строковое представление даты подписания, указанной в подписанном документе
        /// </summary>
        /// <param name="cntName64">
        /// Базовое64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Базовое64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <returns>
        /// Base64 строковое представление даты в виде строки в случае успеха,
        /// в случае ошибки объект ошибки, начинающейся с "Ошибка."
        /// </returns>
        public static string GetStampDate(string cntName64, string sigId64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status != CntStat.Crypted && status != CntStat.Compressed && status != CntStat.NotDefined)
                {
                    var cntName = ConvertFromBase64String(cntName64);
                    var sigId = ConvertFromBase64String(sigId64);

                    var cnt = cs.GetCnt(cntName);

                    var xadesService = new FirmaXadesNet.XadesService();
                    using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cnt.InnerData)))
                    {
                        SignatureDocument[] xadesNodes = xadesService.Load(stream);
                        if (xadesNodes.Length > 0)
                        {
                            foreach (var doc in xadesNodes)
                            {
                                if (doc.XadesSignature.Signature.Id == sigId)
                                {
                                    // SigningTime is formatted with the current culture's default
                                    // format, so the text differs between systems with different
                                    // regional settings. An unknown Id gives an empty result.
                                    result = String.Format("{0}", doc.XadesSignature.XadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime);
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Осуществить попытку проверки сертификата
        /// </summary>
        /// <param name="cntName64">
        /// Базовое64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Базовое64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <returns>
        /// Base64 строковое представление проблем сертификата в виде строки с сообщениями о проблемах с сертификатом в случае успеха,
        /// в случае ошибки объект ошибки, начинающейся с "Ошибка.".
        /// </returns>
        public static string CertVerify(string cntName64, string sigId64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status != CntStat.Crypted && status != CntStat.Compressed && status != CntStat.NotDefined)
                {
                    var cntName = ConvertFromBase64String(cntName64);
                    var sigId = ConvertFromBase64String(sigId64);

                    var cnt = cs.GetCnt(cntName);


                    var cert = new X509Certificate2();

                    var xadesService = new FirmaXadesNet.XadesService();
                    using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cnt.InnerData)))
                    {
                        SignatureDocument[] xadesNodes = xadesService.Load(stream);
                        if (xadesNodes.Length > 0)
                        {
                            foreach (var doc in xadesNodes)
                            {
                                if (doc.XadesSignature.Signature.Id == sigId)
                                {
                                    // Copies the signing certificate of the signature with the
                                    // requested Id from its raw bytes.
                                    cert = new X509Certificate2(doc.XadesSignature.GetSigningCertificate().RawData);
                                    break;
                                }
                            }
                        }
                    }

                    // Verify applies the default chain policy. A failure marks the result Invalid,
                    // and the checks below still run.
                    if (!cert.Verify())
                    {
                        result = FormatErrorMessage("Invalid");
                    }

                    X509Chain chain = new X509Chain();
                    chain.Build(cert);
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    // Any chain status entry also marks the result Invalid.
                    if (chain.ChainStatus.Length > 0)
                    {
                        result = FormatErrorMessage("Invalid");
                    }
                    foreach (X509ChainElement chainElement in chain.ChainElements)
                    {
                        // Elements other than the leaf, told apart by serial number, are checked
                        // for their own status entries.
                        if (chainElement.Certificate.SerialNumber != cert.SerialNumber)
                        {
                            if (chainElement.ChainElementStatus.Length > 0)
                            {
                                result = FormatErrorMessage("Invalid");
                            }
                        }
                    }
                    // Invalid results are already the Base64 of "Ошибка.Invalid". Only when no
                    // check failed does the result become the Base64 of "Valid".
                    if (result == "")
                        result = ConvertToBase64String("Valid");
                }
                else
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return result;
        }

        /// <summary>
        /// Проверить сертификат
        /// </summary>
        /// <param name="certData64">
        /// Содержимое сертификата, закодированное в Base64 формат.
        /// </param>
        /// <param name="pass64">
        /// Пароль доступа к сертификату.
        /// </param>
        /// <returns>
        /// Base64 строковое представление проблем сертификата в виде строки с сообщениями о проблемах с сертификатом в случае успеха,
        /// в случае ошибки объект ошибки, начинающейся с "Ошибка.".
        /// </returns>
        public static string CertVerify2(string certData64, string pass64)
        {
            var result = "";
            if (certData64 == "")
                return FormatErrorMessage("Не указано содержимое сертификата.");

            try
            {
                var certPass = "";
                // A null password becomes empty; otherwise it is decoded.
                if (pass64 != null)
                    certPass = ConvertFromBase64String(pass64);

                var errors = new List<string>();

                var certData = Convert.FromBase64String(certData64);
                // The data may be a plain certificate or a PFX; a wrong password makes the
                // constructor throw, and an error is returned.
                var cert = new X509Certificate2(certData, certPass, X509KeyStorageFlags.DefaultKeySet);

                if (cert.NotAfter < DateTime.Now)
                {
                    errors.Add("Период действия сертификата истёк.");
                }

                // A failed Verify adds one generic message, while each chain status below adds the
                // system's own StatusInformation text.
                if (!cert.Verify())
                {
                    errors.Add("Ошибка проверки сертификата.");
                }

                X509Chain chain = new X509Chain();
                chain.Build(cert);
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                if (chain.ChainStatus.Length > 0)
                {
                    foreach (var chainStatus in chain.ChainStatus)
                        errors.Add(chainStatus.StatusInformation);
                }

                // Without problems the result is the empty string; otherwise it is
                // <root><error>...</error></root>.
                if (errors.Count > 0)
                {
                    result = "<root>";
                    foreach (var error in errors)
                    {
                        result += "<error>" + error + "</error>";
                    }
                    result += "</root>";
                }
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            if (result == "<root></root>")
                result = "";
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Отобразить свойства сертификата
        /// </summary>
        /// <param name="certData64">
        /// Содержимое сертификата, закодированное в Base64 формат.
        /// </param>
        /// <param name="pass64">
        /// Пароль доступа к сертификату.
        /// </param>
        /// <returns>
        /// Base64 строковое представление "OK".
        /// </returns>
        public static string CertView(string certData64, string pass64)
        {
            var result = "";
            if (certData64 == "")
                return FormatErrorMessage("Не указано содержимое сертификата.");

            try
            {
                var certPass = "";
                if (pass64 != null)
                    certPass = ConvertFromBase64String(pass64);

                var certData = Convert.FromBase64String(certData64);
                var cert = new X509Certificate2(certData, certPass, X509KeyStorageFlags.DefaultKeySet);

                // OK is set before the dialog opens, and is returned once DisplayCertificate
                // returns.
                result = "OK";
                X509Certificate2UI.DisplayCertificate(cert);
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Получить информацию о подписи в контейнере документов.
        /// </summary>
        /// <param name="cntName64">
        /// Базовое64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Базовое64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <returns>
        /// Сертификат в Base64 представлении или сообщение о проблеме в виде строки, начинающейся с "Ошибка.".
        /// </returns>
        public static string SignatureInfo(string cntName64, string sigId64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status != CntStat.Crypted && status != CntStat.Compressed && status != CntStat.NotDefined)
                {
                    var cntName = ConvertFromBase64String(cntName64);
                    var sigId = ConvertFromBase64String(sigId64);

                    var cnt = cs.GetCnt(cntName);

                    var xDoc = new XmlDocument();
                    xDoc.PreserveWhitespace = true;
                    xDoc.LoadXml(cnt.InnerData);

                    var xadesService = new FirmaXadesNet.XadesService();
                    SignatureDocument[] xadesNodes = xadesService.Load(xDoc);

                    // Without any signatures the result stays empty, and the call returns an empty
                    // string.
                    if (xadesNodes.Length > 0)
                    {
                        result = "<root>";
                        // Countersignatures of the matching signature are collected separately and
                        // appended after it. If no signature has the Id, the result is the Base64
                        // of <root><counter_signatures></counter_signatures></root>, not an empty
                        // string.
                        var counter_signatures = "<counter_signatures>";
                        foreach (var doc in xadesNodes)
                        {
                            if (doc.XadesSignature.Signature.Id == sigId)
                            {
                                var Hash = "";
                                foreach (Reference r in ((SignedXml)doc.XadesSignature).SignedInfo.References)
                                {
                                    Hash = r.DigestMethod;
                                    break;
                                }

                                var cert = new X509Certificate2(doc.XadesSignature.GetSigningCertificate().RawData);

                                // key_usage stays "all" when the certificate has no key-usage
                                // extension under either display name.
                                var key_usage = "all";
                                var extensions = new X509Extension[cert.Extensions.Count];
                                cert.Extensions.CopyTo(extensions, 0);
                                var certKeyUsage = (X509KeyUsageExtension)extensions.Where(p => (p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа")).FirstOrDefault();
                                if (certKeyUsage != null)
                                {
                                    key_usage = certKeyUsage.KeyUsages.ToString();
                                }

                                // sign_value is the SignatureValue as spaced uppercase hex from
                                // Base64ToHex. hasstamp tells whether any signature timestamp
                                // exists. The validity dates use the certificate's
                                // locale-dependent string methods.
                                result = result + "<signature><id>" + ((SignedXml)doc.XadesSignature).Signature.Id 
                                    + "</id><sign_type>" + (doc.XadesSignature.XadesObject.Id.Contains("CounterSignature") ? "1" : "0")
                                    + "</sign_type><sign_value>" + Base64ToHex(Convert.ToBase64String(((SignedXml)doc.XadesSignature).SignatureValue))
                                    + "</sign_value><hasstamp>" + (doc.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Count == 0 ? "false" : "true") 
                                    + "</hasstamp><hash_algo>" + Hash 
                                    + "</hash_algo><hash_algo_oid>" + CryptoConfig.MapNameToOID(Hash.Substring(Hash.LastIndexOf('#') + 1)) 
                                    + "</hash_algo_oid><sig_algo>" + ((SignedXml)doc.XadesSignature).SignedInfo.SignatureMethod 
                                    + "</sig_algo><sig_algo_oid>" + CryptoConfig.MapNameToOID("RSA") 
                                    + "</sig_algo_oid><certificate><version>" + (cert.Version).ToString() 
                                    + "</version><serial>" + cert.SerialNumber 
                                    + "</serial><subject>" + cert.Subject
                                    + "</subject><validity_from>" + cert.GetEffectiveDateString() 
                                    + "</validity_from><validity_till>" + cert.GetExpirationDateString() 
                                    + "</validity_till><issuer>" + cert.Issuer 
                                    + "</issuer><key_usage>" + key_usage + "</key_usage></certificate></signature>";

                                // Each countersignature of this signature adds an entry with its
                                // Id and the serial, thumbprint and subject of its signing
                                // certificate.
                                if (doc.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection.Count > 0)
                                {
                                    // Here cs is a XadesSignedXml loop variable that hides the
                                    // store field inside the loop.
                                    foreach (Microsoft.Xades.XadesSignedXml cs in doc.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection)
                                    {
                                        cert = new X509Certificate2(cs.GetSigningCertificate().RawData);
                                        counter_signatures = counter_signatures + "<counter_signature id='" + ((SignedXml)cs).Signature.Id +
                                            "' serial='" + cert.SerialNumber + 
                                            "' thumbprint='" + cert.Thumbprint + "' subject='" + cert.Subject + "'/>";
                                    }
                                }
                            }
                        }
                        counter_signatures += "</counter_signatures>";

                        result = result + counter_signatures + "</root>";
                    }
                }
                else
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            if (result == "<root></root>")
                result = "";
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Получить информацию о сертификате, которым подписали документ.
        /// </summary>
        /// <param name="cntName64">
        /// Базовое64 строковое представление имени контейнера
        /// </param>
        /// <param name="sigId64">
        /// Базовое64 строковое представление идентификатора подписи в контейнере документов
        /// </param>
        /// <returns>
        /// Сертификат в Base64 представлении или сообщение о проблеме в виде строки, начинающейся с "Ошибка.".
        /// </returns>
        public static string CertificateInfo2(string cntName64, string sigId64)
        {
            var result = "";
            if (cntName64 == "" || cntName64 == "undefined")
                return FormatErrorMessage("Не указано имя контейнера документов.");
            if (sigId64 == "")
                return FormatErrorMessage("Не указан идентификатор подписи.");

            try
            {
                var status = CheckStatus(cntName64);
                if (status != CntStat.Crypted && status != CntStat.Compressed && status != CntStat.NotDefined)
                {
                    var cntName = ConvertFromBase64String(cntName64);
                    var sigId = ConvertFromBase64String(sigId64);

                    var cnt = cs.GetCnt(cntName);

                    var xadesService = new FirmaXadesNet.XadesService();
                    using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cnt.InnerData)))
                    {
                        SignatureDocument[] xadesNodes = xadesService.Load(stream);
                        if (xadesNodes.Length > 0)
                        {
                            foreach (var doc in xadesNodes)
                            {
                                if (doc.XadesSignature.Signature.Id == sigId)
                                {
                                    var cert = new X509Certificate2(doc.XadesSignature.GetSigningCertificate().RawData);
                                    // Starts the report with version, serial, thumbprint, subject,
                                    // validity strings and issuer. The root is closed after the
                                    // extension loop.
                                    result += "<root><version>" + (cert.Version).ToString() +
                                        "</version><serial>" + cert.SerialNumber +
                                        "</serial><thumbprint>" + cert.Thumbprint +
                                        "</thumbprint><subject>" + cert.Subject +
                                        "</subject><validity_from>" + cert.GetEffectiveDateString() +
                                        "</validity_from><validity_till>" + cert.GetExpirationDateString() +
                                        "</validity_till><issuer>" + cert.Issuer +
                                        "</issuer>";

                                    var key_usage = "all";
                                    var clientIdOID_Depricated = "";
                                    var clientIdOID = "";
                                    var birthDate = "";
                                    var clientOrgRegNumOID = "";
                                    var clientOrgFiscalCodeOID = "";
                                    var extensions = cert.Extensions;
                                    for (int i = 0; i < extensions.Count; i++)
                                    {
                                        // Key usage is found by display name, in English or in
                                        // Russian, and the last matching extension wins.
                                        if (extensions[i].Oid?.FriendlyName?.ToLower() == "key usage" || extensions[i].Oid?.FriendlyName?.ToLower() == "использование ключа")
                                        {
                                            var certKeyUsage = (X509KeyUsageExtension)extensions[i];
                                            var tmp_key_usage = certKeyUsage.KeyUsages;
                                            key_usage = tmp_key_usage.ToString();
                                        }

                                        // Values for the OIDs in this switch are read from the
                                        // extension's raw bytes, decoded with the system default
                                        // code page. All control and format characters are then
                                        // removed by \p{C}.
                                        switch (extensions[i].Oid.Value)
                                        {
                                            case "1.3.6.1.4.1.50561.5.1.1":
                                                // Keeps the text between the first and second "=":
                                                // cleaned text "abc=xyz" gives "xyz". Text without
                                                // "=" makes the index throw, and the call returns an
                                                // error.
                                                clientIdOID = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty).Split(new string[] { "=" }, StringSplitOptions.None)[1];
                                                break;
                                            case "1.3.6.1.4.1.58637.2.1.1":
                                                // This OID fills the same clientIdOID field, so when
                                                // both extensions exist, the one that comes later in
                                                // the certificate wins.
                                                clientIdOID = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty).Split(new string[] { "=" }, StringSplitOptions.None)[1];
                                                break;
                                            case "1.3.6.1.4.1.52072.1.1":
                                                // Splits the cleaned text before its last eight
                                                // characters. "ABC12345678" gives "ABC" in
                                                // clientIdOID_Depricated and "12345678" in
                                                // birthDate. Text shorter than eight characters
                                                // throws and ends the call with an error.
                                                var tmp = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty);
                                                clientIdOID_Depricated = tmp.Substring(0, tmp.Length - 8);
                                                birthDate = tmp.Substring(clientIdOID_Depricated.Length, 8);
                                                break;
                                            case "1.3.6.1.4.1.52072.1.2":
                                                // The cleaned text is kept whole here, with no
                                                // split.
                                                clientOrgRegNumOID = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty);
                                                break;
                                            case "1.3.6.1.4.1.52072.1.3":
                                                clientOrgFiscalCodeOID = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty);
                                                break;
                                        }

                                    }
                                    // Empty elements are written for extensions that were not
                                    // present.
                                    result = result + "<key_usage>" + key_usage + "</key_usage><clientId>" + clientIdOID + "</clientId><clientMvdId>" + clientIdOID_Depricated + "</clientMvdId><clientBirthDate>" + birthDate + "</clientBirthDate><clientOrgRegNum>" + clientOrgRegNumOID + "</clientOrgRegNum><clientOrgFiscalCode>" + clientOrgFiscalCodeOID + "</clientOrgFiscalCode>";


                                    result += "</root>";
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                    return FormatErrorMessage("Текущий статус документа не позволяет выполнить операцию.");
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            if (result == "<root></root>")
                result = "";
            return ConvertToBase64String(result);
        }

        /// <summary>
        /// Получить информацию о сертификате
        /// </summary>
        /// <param name="certData64">
        /// Содержимое сертификата, закодированное в Base64 формат.
        /// </param>
        /// <param name="pass64">
        /// Пароль доступа к сертификату.
        /// </param>
        /// <returns>
        /// Сертификат в Base64 представлении или сообщение о проблеме в виде строки, начинающейся с "Ошибка.".
        /// </returns>
        public static string CertificateInfo(string certData64, string pass64 = null)
        {
            var result = "";
            if (certData64 == "")
                return FormatErrorMessage("Не указано содержимое сертификата.");

            try
            {
                var certPass = "";
                // The check is only against the empty string, so the default null also goes
                // through ConvertFromBase64String, which returns "" for null. Both cases use an
                // empty password.
                if (pass64 != "")
                {
                    certPass = ConvertFromBase64String(pass64);
                }

                var certData = Convert.FromBase64String(certData64);
                var cert = new X509Certificate2(certData, certPass, X509KeyStorageFlags.DefaultKeySet);

                result += "<root><version>" + (cert.Version).ToString() +
                                        "</version><serial>" + cert.SerialNumber +
                                        "</serial><thumbprint>" + cert.Thumbprint +
                                        "</thumbprint><subject>" + cert.Subject +
                                        "</subject><validity_from>" + cert.GetEffectiveDateString() +
                                        "</validity_from><validity_till>" + cert.GetExpirationDateString() +
                                        "</validity_till><issuer>" + cert.Issuer +
                                        "</issuer>";

                var key_usage = "all";
                var clientIdOID_Depricated = "";
                var clientIdOID = "";
                var birthDate = "";
                var clientOrgRegNumOID = "";
                var clientOrgFiscalCodeOID = "";
                var extensions = cert.Extensions;
                // Same extension parsing as CertificateInfo2, applied to the caller's certificate
                // instead of a signer's.
                for (int i = 0; i < extensions.Count; i++)
                {
                    if (extensions[i].Oid?.FriendlyName?.ToLower() == "key usage" || extensions[i].Oid?.FriendlyName?.ToLower() == "использование ключа")
                    {
                        var certKeyUsage = (X509KeyUsageExtension)extensions[i];
                        var tmp_key_usage = certKeyUsage.KeyUsages;
                        key_usage = tmp_key_usage.ToString();
                    }

                    switch (extensions[i].Oid.Value)
                    {
                        case "1.3.6.1.4.1.50561.5.1.1":
                            clientIdOID = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty).Split(new string[] { "=" }, StringSplitOptions.None)[1];
                            break;
                        case "1.3.6.1.4.1.58637.2.1.1":
                            clientIdOID = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty).Split(new string[] { "=" }, StringSplitOptions.None)[1];
                            break;
                        case "1.3.6.1.4.1.52072.1.1":
                            var tmp = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty);
                            clientIdOID_Depricated = tmp.Substring(0, tmp.Length - 8);
                            birthDate = tmp.Substring(clientIdOID_Depricated.Length, 8);
                            break;
                        case "1.3.6.1.4.1.52072.1.2":
                            clientOrgRegNumOID = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty);
                            break;
                        case "1.3.6.1.4.1.52072.1.3":
                            clientOrgFiscalCodeOID = Regex.Replace(Encoding.Default.GetString(extensions[i].RawData), @"\p{C}+", string.Empty);
                            break;
                    }

                }
                // Closes the report with key usage and the extension values, empty where absent.
                result = result + "<key_usage>" + key_usage + "</key_usage><clientId>" + clientIdOID + "</clientId><clientMvdId>" + clientIdOID_Depricated + "</clientMvdId><clientBirthDate>" + birthDate + "</clientBirthDate><clientOrgRegNum>" + clientOrgRegNumOID + "</clientOrgRegNum><clientOrgFiscalCode>" + clientOrgFiscalCodeOID + "</clientOrgFiscalCode>";


                result += "</root>";
            }
            catch (Exception er)
            {
                return FormatErrorMessage(er.Message);
            }
            if (result == "<root></root>")
                result = "";
            return ConvertToBase64String(result);
        }
        #endregion
        #region Miscellaneous
        /// <summary>
        /// Конвертация диалогового окна в XML формат
        /// </summary>
        /// <param name="xml">
        /// XML-представление свойств диалогового окна, закодированного в Base64 формат
        /// </param>
        /// <returns>
        /// Struct структура данных свойств диалогового окна
        /// </returns>
        public static dlgOptions Xml2Struct(string xml)
        {
            var doc = new XmlDocument();
            // Takes plain XML text and parses it directly, with no Base64 decoding. There is no
            // try, so malformed XML, a missing element or a non-numeric FilterIndex throws to the
            // caller.
            doc.LoadXml(xml);

            // Each field comes from the first element with that tag name anywhere in the document.
            return new dlgOptions
            {
                Type = doc.GetElementsByTagName("Type")[0].InnerText,
                Title = doc.GetElementsByTagName("Title")[0].InnerText,
                Filter = doc.GetElementsByTagName("Filter")[0].InnerText,
                FilterIndex = Convert.ToInt32(doc.GetElementsByTagName("FilterIndex")[0].InnerText),
                InitDir = doc.GetElementsByTagName("InitDir")[0].InnerText,
                Multy = (doc.GetElementsByTagName("Multy")[0].InnerText == "True") ? true : false,
                RestoreDir = (doc.GetElementsByTagName("RestoreDir")[0].InnerText == "True") ? true : false,
                CheckFileExist = (doc.GetElementsByTagName("CheckFileExist")[0].InnerText == "True") ? true : false,
                CheckPathExist = (doc.GetElementsByTagName("CheckPathExist")[0].InnerText == "True") ? true : false,
                DefaultExt = doc.GetElementsByTagName("DefaultExt")[0].InnerText,
                FileName = doc.GetElementsByTagName("FileName")[0].InnerText,
                BinaryFile = (doc.GetElementsByTagName("BinaryFile")[0].InnerText == "True") ? true : false
            };
        }

        /// <summary>
        /// Конвертация диалогового окна в XML формат
        /// </summary>
        /// <param name="xml">
        /// XML-представление свойств диалогового окна, закодированного в Base64 формат
        /// </param>
        /// <returns>
        /// Struct структура данных свойств сертификата
        /// </returns>
        public static certOptions Xml2CertStruct(string xml)
        {
            var doc = new XmlDocument();
            // Plain XML is expected here too, and failures throw to the caller.
            doc.LoadXml(xml);

            // Flag and Multy must be decimal integers, or Convert.ToInt32 throws.
            return new certOptions
            {
                storeLocation = doc.GetElementsByTagName("StoreLocation")[0].InnerText,
                storeName = doc.GetElementsByTagName("StoreName")[0].InnerText,
                flag = Convert.ToInt32(doc.GetElementsByTagName("Flag")[0].InnerText),
                multy = Convert.ToInt32(doc.GetElementsByTagName("Multy")[0].InnerText)
            };
        }

        /// <summary>
        /// Кодирование объекта диалогового окна в XML формат
        /// </summary>
        /// <param name="d">
        /// Struct структура данных свойств диалогового окна
        /// </param>
        /// <returns>
        /// Base64 строковое представление свойств диалогового окна в XML-формате
        /// </returns>
        public static string DlgStruct2Xml(dlgOptions d)
        {
            // Returns plain XML text with no Base64 step. Values are inserted verbatim, so text
            // holding < or & produces markup that Xml2Struct cannot parse.
            var xml = "<root>";
            xml += "<Type>" + d.Type + "</Type>";
            xml += "<Title>" + d.Title + "</Title>";
            xml += "<Filter>" + d.Filter + "</Filter>";
            xml += "<FilterIndex>" + d.FilterIndex.ToString() + "</FilterIndex>";
            xml += "<InitDir>" + d.InitDir + "</InitDir>";
            // bool.ToString writes "True" or "False", the exact text Xml2Struct tests for.
            xml += "<Multy>" + d.Multy.ToString() + "</Multy>";
            xml += "<RestoreDir>" + d.RestoreDir.ToString() + "</RestoreDir>";
            xml += "<CheckFileExist>" + d.CheckFileExist.ToString() + "</CheckFileExist>";
            xml += "<CheckPathExist>" + d.CheckPathExist.ToString() + "</CheckPathExist>";
            xml += "<DefaultExt>" + d.DefaultExt + "</DefaultExt>";
            xml += "<FileName>" + d.FileName + "</FileName>";
            xml += "<BinaryFile>" + d.BinaryFile.ToString() + "</BinaryFile>";
            xml += "</root>";

            return xml;
        }

        /// <summary>
        /// Конвертация строки в Base64 строковое представление
        /// </summary>
        /// <param name="input">
        /// Исходная строка
        /// </param>
        /// <returns>
        /// Base64 строковое представление исходной строки
        /// </returns>
        public static string ConvertToBase64String(string input)
        {
            try
            {
                // UTF-8 bytes, then Base64: "OK" becomes "T0s=".
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
            }
            catch
            {
                // A null input makes GetBytes throw, which yields the empty string; callers then
                // treat it like an empty value.
                return "";
            }
        }

        /// <summary>
        /// Конвертирование Base64 строкового представления в строку.
        /// </summary>
        /// <param name="input">
        /// Base64 строковое представление исходной строки.
        /// </param>
        /// <returns>
        /// Строка 
        /// </returns>
        public static string ConvertFromBase64String(string input)
        {
            try
            {
                // Reverses ConvertToBase64String: "T0s=" becomes "OK".
                return Encoding.UTF8.GetString(Convert.FromBase64String(input));
            }
            catch
            {
                // Null or invalid Base64 yields the empty string, which callers cannot tell apart
                // from an encoded empty value. Several methods rely on this to turn a missing
                // optional argument into "".
                return "";
            }
        }

        /// <summary>
        /// Форматирование строкового представления сообщения для передачи в качестве XML-представления объекта ошибки.
        /// </summary>
        /// <param name="message">
        /// Строка сообщения ошибки
        /// </param>
        /// <returns>
        /// Base64 строковое представление XML-представления сообщения ошибки
        /// </returns>
        public static string FormatErrorMessage(string message)
        {
            // Error results are ordinary Base64 strings that a caller recognizes only by decoding
            // them and checking for the "Ошибка." prefix. The message "X" gives the Base64 of
            // "Ошибка.X".
            return ConvertToBase64String("Ошибка." + message);
        }

        /// <summary>
        /// Конвертация байтового представления в HEX-строку.
        /// </summary>
        /// <param name="value">
        /// Входное байтовое представление
        /// </param>
        /// <returns>
        /// Искомая HEX-строка
        /// </returns>
        private static string BytesToHexString(byte[] value)
        {
            // The bytes {0x0A, 0xFF} give "0A-FF" from BitConverter, and removing the hyphens
            // leaves "0AFF".
            return BitConverter.ToString(value).Replace("-", string.Empty);
        }

        /// <summary>
        /// Проверка валидности сертификата.
        /// </summary>
        /// <param name="certificate">
        /// Входящий сертификат
        /// </param>
        /// <returns>
        /// Результат проверки сертификата: true - сертификат валиден, false - иначе
        /// </returns>
        private static bool CheckCertificateLocal(X509Certificate2 certificate)
        {
            try
            {
                // Verify uses the default chain policy and is checked first. Any exception in the
                // whole method counts as a failed check.
                if (!certificate.Verify())
                    return false;

                X509Chain chain = new X509Chain();

                chain.Build(certificate);
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;

                // Any chain status entry fails the check.
                if (chain.ChainStatus.Length > 0)
                {
                    return false;
                }
                foreach (X509ChainElement chainElement in chain.ChainElements)
                {
                    // The leaf itself is skipped by serial number, and every other element must
                    // have an empty status list.
                    if (chainElement.Certificate.SerialNumber != certificate.SerialNumber)
                    {
                        if (chainElement.ChainElementStatus.Length > 0)
                        {
                            return false;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Проверка существования файла в контейнере документов
        /// </summary>
        /// <param name="doc">
        /// XML Документ контейнера документов
        /// </param>
        /// <param name="docPath">
        /// Путь к проверяемому документу
        /// </param>
        /// <returns>
        /// Результат проверки: true - вложение есть; false - вложения нет
        /// </returns>
        private static bool CheckDocumentExistance(XmlDocument doc, string docPath)
        {
            var result = false;
            try
            {
                // Only the file-name part of the argument is compared, so a path and a bare name
                // find the same entry.
                var docName = Path.GetFileName(docPath);
                if (doc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                {
                    for (int i = 0; i < doc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                    {
                        var root = doc.GetElementsByTagName("applications")[0];

                        // Reads the first child of each entry, as GetDocument does.
                        var node = root.ChildNodes[i].ChildNodes[0];
                        if (node.NodeType != XmlNodeType.Whitespace)
                        {
                            if (node.Attributes.GetNamedItem("download")?.InnerText == docName)
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception, such as a text node directly under applications, is treated as
                // "not found".
                return false;
            }
            return result;
        }

        /// <summary>
        /// Конвертация Base64 строкового представления в HEX-формат
        /// </summary>
        /// <param name="str64">
        /// Исходная строка
        /// </param>
        /// <returns>
        /// HEX-формат исходной строки
        /// </returns>
        private static string Base64ToHex(string str64)
        {
            // инициализация переменных
            var strData = "";

            // преобразование Base64 в байтовое представление
            var data64 = Convert.FromBase64String(str64);

            // преобразование из байтового представления в HEX-формат
            for (int i = 0; i < data64.Length; i++)
                strData += String.Format("{0:X2}", data64[i]) + " ";

            // Each byte becomes two uppercase hex digits plus a space, trailing space included.
            // "AQ/w" decodes to 01 0F F0 and gives "01 0F F0 ".
            return strData;
        }

        /// <summary>
        /// Выбор и заполнение параметров подписи.
        /// </summary>
        /// <returns>SignatureParameters</returns>
        private static SignatureParameters SignatureParametersObtainer()
        {
            // A new object per call, so the Signer assigned by one signing call never carries over
            // to another. SigningDate is the local time at this moment.
            var signatureParameters = new SignatureParameters
            {
                SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.RSAwithSHA256,
                SigningDate = DateTime.Now
            };
            return signatureParameters;
        }

        /// <summary>
        /// Определить MimeType по расширению файла
        /// </summary>
        /// <param name="extention">
        /// Расширение файла
        /// </param>
        /// <param name="file_type">
        /// Тип файла
        /// </param>
        /// <param name="mime_type">
        /// MimeType-представление расширения файла
        /// </param>
        private static void GetMimeType(string extention, out string file_type, out string mime_type)
        {
            // Both outputs start empty and stay empty when no line matches.
            file_type = "";
            mime_type = "";
            char[] separator = { '\r' };
            char[] semiColon = { ';' };
            var mimedata = Properties.Resources.mime;
            // Lines are split on '\r' only. With CRLF line ends, every line after the first begins
            // with '\n', which is why the first two fields are cleaned of '\n' below.
            var splitData = mimedata.Split(separator);
            foreach (var tmpData in splitData)
            {
                var endData = tmpData.Split(semiColon);
                // Each line reads type;mime;extension. The extension is compared
                // case-insensitively, dot included, as Path.GetExtension returns it, so ".PDF"
                // matches ".pdf". A line with fewer than three fields throws, and the calling
                // method returns an error.
                if (endData[2].ToLower() == extention.ToLower())
                {
                    file_type = endData[0].Replace("\n", "");
                    mime_type = endData[1].Replace("\n", "");
                    return;
                }
            }
        }

        /// <summary>
        /// Проверить, соответствует ли строка формату Guid
        /// </summary>
        /// <param name="stringValue">
        /// Строка-представление Guid
        /// </param>
        /// <returns>
        /// Результат выполнения: True - строка является Guid, False - иначе
        /// </returns>
        private static bool IsGuid(string stringValue)
        {
            try
            {
                // The Guid constructor accepts the usual formats, with or without hyphens, braces
                // or parentheses. "report" throws, which gives false.
                Guid result = new Guid(stringValue);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses possibly malformed HTML with SgmlReader into an XmlDocument and returns its
        /// markup, so the result is well-formed XML that an InnerXml assignment can accept.
        /// </summary>
        private static string NormalizeHTML2(string html)
        {
            var sr = new StringReader(html);
            var reader = new SgmlReader();

            // The HTML document type makes SgmlReader apply its HTML rules while reading.
            reader.DocType = "HTML";
            reader.WhitespaceHandling = WhitespaceHandling.All;
            reader.InputStream = sr;

            // XmlResolver is null, so no external resources are resolved while the document loads.
            XmlDocument doc = new XmlDocument()
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };
            doc.Load(reader);

            // Exceptions are not caught here; TextValidating relies on them to fall back to
            // Html2Text.
            return doc.InnerXml;
        }

        private static string Html2Text(string html)
        {
            var htmlString = html;

            // The input is cut at every '<', and only the text after each piece's first '>' is
            // kept. "Hi <p class='x'>A</p><b>B</b>" gives the pieces "Hi ", "p class='x'>A",
            // "/p>", "b>B" and "/b>", and the result "<p>A</p>B".
            var parts = html.Split('<');

            // Split always returns at least one piece, so this branch always runs and htmlString
            // is always replaced by the rebuilt text.
            if (parts.Length > 0)
            {
                var sb = new StringBuilder();
                for (var i = 0; i < parts.Length; i++)
                {
                    var pos = parts[i].IndexOf(">");
                    // Pieces with no '>', or with '>' at their very start, are dropped entirely;
                    // that is how the leading "Hi " above disappears.
                    if (pos > 0)
                    {
                        // Always true once '>' was found, so pos moves just past it.
                        if (pos < parts[i].Length)
                            pos++;

                        // Only p, span and div with attributes (a space after the name) are kept
                        // as bare tags around their text. "<p>" without attributes falls to the
                        // last branch and loses its tag.
                        if (parts[i].ToLower().StartsWith("p "))
                        {
                            sb.Append("<p>");
                            sb.Append(parts[i].Substring(pos, parts[i].Length - pos));
                            sb.Append("</p>");
                        }
                        else if (parts[i].ToLower().StartsWith("span "))
                        {
                            sb.Append("<span>");
                            sb.Append(parts[i].Substring(pos, parts[i].Length - pos));
                            sb.Append("</span>");
                        }
                        else if (parts[i].ToLower().StartsWith("div "))
                        {
                            sb.Append("<div>");
                            sb.Append(parts[i].Substring(pos, parts[i].Length - pos));
                            sb.Append("</div>");
                        }
                        else if (parts[i].ToLower().StartsWith("br"))
                        {
                            // Any piece starting with "br" becomes <br/> followed by its text.
                            sb.Append("<br/>");
                            sb.Append(parts[i].Substring(pos, parts[i].Length - pos));
                        }
                        else
                        {
                            // Other tags, closing tags included, contribute only their trailing
                            // text.
                            sb.Append(parts[i].Substring(pos, parts[i].Length - pos));
                        }
                    }
                }

                // Input without any '<' is a single piece with no '>', so the rebuilt text is
                // empty.
                htmlString = sb.ToString();
            }
            return htmlString;
        }

        /// <summary>
        /// Null or empty input is returned as it is. Otherwise NormalizeHTML2 is tried first, and
        /// on any exception Html2Text rebuilds the text instead. SetDocInfoParameter assigns the
        /// result to InnerXml.
        /// </summary>
        private static string TextValidating(string source)
        {
            var result = "";
            if (!string.IsNullOrEmpty(source))
            {
                try
                {
                    result = NormalizeHTML2(source);
                }
                catch
                {
                    // The fallback output is returned even when it lost text, as with tag-free
                    // input.
                    source = Html2Text(source);
                    result = source;
                }
            }
            else
                result = source;

            return result;
        }
        #endregion
    }
}
