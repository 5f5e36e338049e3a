/*
 * Wraps one RPC client proxy for IClientService in static methods that the rest of the client
 * calls for login and for file jobs such as translation, PDF/Word tools and memory-library import.
 * Init stores the host, port and temp folder. ConnectAsync then builds the proxy, and every later
 * call depends on it. Most job methods work the same way: they open the local source file, stream
 * it to the server with a parameter object, and download the returned stream to a zip under the
 * temp folder. They then extract the zip and copy the result into the caller's target folder,
 * reporting progress through an optional step callback. Proxy events for connecting, disconnecting
 * and exceptions are passed on as static events whose sender is null.
 */
using Core.ClientService.DataContract;
using Core.Model;
using Core.Model.PdfConvert;
using Lib.Base;
using Lib.Log;
using Lib.Transfer;
using NetRpc;
using NetRpc.Grpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using ChatUrlClient;

namespace Core.ClientService.Client {
    /// <summary>
    /// All state is static, so one process holds one connection. Calling ConnectAsync again
    /// replaces it for every caller.
    /// </summary>
    public static class ClientManager {
        private static readonly LogWrapper Log = new LogWrapper("ClientProxy");

        /// <summary>
        /// The host and port are set by Init and read only when ConnectAsync creates a new proxy,
        /// so changing them has no effect on an existing connection.
        /// </summary>
        private static string _host;
        private static int _port;
        /// <summary>
        /// This is the root for every temp download folder. It must be set by Init before any job
        /// method runs, or Path.Combine receives null and throws.
        /// </summary>
        private static string _tempFolder;
        /// <summary>
        /// Replaced on each ConnectAsync. Proxy reads it with no null check, so any job method
        /// called before the first ConnectAsync throws NullReferenceException.
        /// </summary>
        private static ClientProxy<IClientService> _clientProxy;

        /// <summary>
        /// These are raised from the proxy's own Connected and DisConnected events, with a null
        /// sender because the class is static.
        /// </summary>
        public static event EventHandler Connected;
        public static event EventHandler DisConnected;

        /// <summary>
        /// Raised only when the proxy reports a UserLoginedOnOtherPlaceException, or when
        /// OnAccountLoginedOnOtherPlace is called directly.
        /// </summary>
        public static event EventHandler AccountLoginedOnOtherPlace;

        public static IClientService Proxy => _clientProxy.Proxy;

        /// <summary>
        /// Stores settings only and opens no connection. An empty or null tempFolder falls back to
        /// the user's Personal folder, so a value is always present after this runs.
        /// </summary>
        public static void Init(string host, int port, string tempFolder) {
            Log.Info("ClientManager Init start. " + host + ", " + tempFolder);

            _host = host;
            _port = port;

            if (string.IsNullOrEmpty(tempFolder)) {
                _tempFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            } else {
                _tempFolder = tempFolder;
            }

            Log.Info("ClientManager Init end");
        }

        /// <summary>
        /// Tears down any earlier proxy and builds a new one from the Init settings. It attaches
        /// the event handlers and does one awaited heartbeat before periodic heartbeats start.
        /// </summary>
        public static async Task ConnectAsync() {
            Log.Info("Close before Connect, start.");

            // Disposes the previous proxy first, so reconnecting never leaves two live proxies.
            // Handlers on the old proxy are left attached to the disposed object.
            Close();

            Log.Info("Connect, start.");

            // The two numeric arguments evaluate to 1,200,000 and 10,000.
            _clientProxy = NetRpcManager.CreateClientProxy<IClientService>(_host, _port, 20 * 60 * 1000, 10 * 1000);

            // Handlers are attached before the first heartbeat so that a Connected or DisConnected
            // raised by that call reaches this class.
            _clientProxy.Heartbeat += ClientProxyHeartbeat;
            _clientProxy.Connected += ClientProxyConnected;
            _clientProxy.DisConnected += ClientDisConnected;
            _clientProxy.ExceptionInvoked += ClientExceptionInvoked;

            Log.Info("Connect, HeartbeatAsync.");

            // If the first heartbeat throws, the finally block still starts periodic heartbeats,
            // and the exception then propagates to the caller of ConnectAsync.
            try {
                await _clientProxy.HeartbeatAsync();
            } finally {
                _clientProxy.StartHeartbeat(emptyCall: false);
            }

            Log.Info("Connect, end.");
        }

        /// <summary>
        /// This only disposes the current proxy; _clientProxy keeps pointing at it until the next
        /// ConnectAsync.
        /// </summary>
        public static void Close() {
            Log.Info("Close, start.");
            _clientProxy?.Dispose();
            Log.Info("Close, end.");
        }

        /// <summary>
        /// Login takes two round trips. GetUserType returns a session id and the encryption types
        /// the account needs, and LoginAsync then sends the credentials with whatever dongle data
        /// or machine code those types require.
        /// </summary>
        public static async Task<ClientLoginResult> LoginAsync(string userName, string password, LoginApp app, DomainType type = DomainType.Normal, string twoLetterISOLanguageName = null) {
            var userTypeResult = await Proxy.GetUserType(userName);

            // The session id from the first call goes into the proxy context's default header
            // under "sid" before LoginAsync is called.
            _clientProxy.Context.DefaultHeader.CopyFrom(new Dictionary<string, object> { { "sid", userTypeResult.SessionId } });

            byte[] encryptData = null;
            MachineCode machineCode = null;

            // With both Dongle and Hardware flags set, a failure from Dongle.EncryptionData is
            // swallowed and encryptData stays null, so login still proceeds with the hardware
            // information alone.
            if (userTypeResult.Type.HasFlag(UserEncryptionType.Dongle) && userTypeResult.Type.HasFlag(UserEncryptionType.Hardware)) {
                try {
                    encryptData = Dongle.EncryptionData(userTypeResult.DongleUserPassword, userTypeResult.DongleToken);
                } catch {
                    // ignored
                }

                var (code, mac, computerName) = HardwareHelper.GetHardwareInformation();

                machineCode = new MachineCode { Code = code, ComputerName = computerName, Mac = mac };
            } else if (userTypeResult.Type.HasFlag(UserEncryptionType.Dongle)) {
                // With Dongle as the only flag, an exception from Dongle.EncryptionData is not
                // caught and fails the whole login.
                encryptData = Dongle.EncryptionData(userTypeResult.DongleUserPassword, userTypeResult.DongleToken);
            } else if (userTypeResult.Type.HasFlag(UserEncryptionType.Hardware)) {
                var (code, mac, computerName) = HardwareHelper.GetHardwareInformation();

                machineCode = new MachineCode { Code = code, ComputerName = computerName, Mac = mac };
            }

            // When neither flag is set, both encryptData and machineCode are sent as null.
            return await Proxy.LoginAsync(userName, password, app, type, encryptData, machineCode, twoLetterISOLanguageName);
        }

        /// <summary>
        /// Translation runs in three server phases on the same messageId. The pre-translate upload
        /// tells how many parts the file was split into, each part is then translated and
        /// downloaded in order, and a final merge runs only for multi-part .docx or .pptx output.
        /// The return value is the local path of the merged file, or of the last translated part
        /// when no merge runs.
        /// </summary>
        public static async Task<string> MergeTranslateFileAsync(Guid messageId, bool isDetectSrcLanguage, string srcFullPath, string tgtDir, TgtFileTypeForPdfOrImage tgtFileTypeForPdfOrImage, LanguageType srcLanguageType, LanguageType tgtLanguageType, bool isBilingual = false, bool? isSrcBefore = null, string engineType = null, bool isSaveDebugXlsx = false, TranslateMode translateMode = TranslateMode.Normal, int? splitPages = null, int? previousPages = null, Action<StepInfo<CS_MergeTranslateStep>> cb = null, Action<int> splitCount = null, Action<string> splitFileTranslated = null, CancellationToken token = default) {
            // The server keys the later TranslateFileAsync and MergeFileAsync calls by messageId,
            // so this upload must come first and use the same id.
            var partCount = await PreTranslateFileAsync(messageId, isDetectSrcLanguage, srcFullPath, tgtFileTypeForPdfOrImage, srcLanguageType, tgtLanguageType, isBilingual, isSrcBefore, engineType, isSaveDebugXlsx, translateMode, splitPages, previousPages, i => cb?.Set(CS_MergeTranslateStep.PreTranslate, i), token);

            // This reports the number of parts before any part is translated, so the caller can
            // size its progress display.
            splitCount?.Invoke(partCount);

            // The step value for the per-part phase is derived from partCount and then used for
            // every part's progress.
            var partStep = Prog.Get_CS_MergeTranslateStep(partCount);
            string full = null;

            // With partCount zero the loop does not run and full stays null. NeedMergeFile then
            // returns false, so the method returns null.
            for (var i = 0; i < partCount; ++i) {
                // Each part is downloaded into tgtDir, and full is overwritten on each pass. After
                // the loop it holds only the last part's path, which NeedMergeFile uses to pick
                // the file type.
                full = await TranslateFileAsync(messageId, i, tgtDir, e => cb?.Set(partStep, i, e), token);
                splitFileTranslated?.Invoke(full);
            }

            //合并文件
            if (NeedMergeFile(full, partCount)) {
                // The merged file is downloaded into tgtDir as well, so the per-part files stay
                // beside it.
                full = await MergeFileAsync(messageId, tgtDir, i => cb?.Set(CS_MergeTranslateStep.Merge, i), token);
            }

            // This is reported as complete even when no merge ran, so the caller always sees the
            // final step.
            cb?.Set(CS_MergeTranslateStep.DonwloadMergedFile, 100);
            return full;
        }

        /// <summary>
        /// Sends the PDF and its conversion settings to the server and receives a zip. The zip is
        /// saved to a new temp folder, extracted to its tgt subfolder, and the whole tree is copied
        /// into tgtDir. The other single-file PDF and Word tools below follow the same path.
        /// </summary>
        public static async Task PdfConvertAsync(Guid messageId, string srcFullPath, string tgtDir, LanguageType lang, PdfConvertType pdfConvertType, PdfConvertMode pdfConvertMode, PdfFixSettings pdfFixSettings, int blockSize, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            var pdfConvertParam = new PdfConvertParam();
            pdfConvertParam.MessageId = messageId;
            pdfConvertParam.FileName = Path.GetFileName(srcFullPath);
            pdfConvertParam.PdfConvertType = pdfConvertType;
            pdfConvertParam.PdfConvertMode = pdfConvertMode;
            pdfConvertParam.PdfFixSettings = pdfFixSettings;
            pdfConvertParam.BlockSize = blockSize;
            pdfConvertParam.Language = lang;

            string zipFullPath;
            string tempDir;

            // FileShare.ReadWrite lets the source be read while another program still has it open
            // for writing. StreamLength is taken from the open stream so it matches what is sent.
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                pdfConvertParam.StreamLength = stream.Length;

                // Server progress reaches cb after conversion to CS_PdfConvertStep values. A null
                // cb makes the lambda a no-op.
                var result = await Proxy.PdfConvertAsync(pdfConvertParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                // The result stream is disposed after the download whether it succeeds or fails.
                // The source stream stays open until the outer using ends.
                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            }

            // Each call gets a folder named from OtherExtensions.GetTimeStampString() under
            // _tempFolder. ExtractToDirectory without an overwrite flag throws on an existing
            // file, so this step relies on the folder being fresh.
            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            // Everything in the archive is copied, so a zip holding several files, such as split
            // output, lands in tgtDir as several files.
            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// Same upload, download, extract and copy path as PdfConvertAsync. Only the file name goes
        /// in the parameter object, and the server's ToPdfAsync operation does the work.
        /// </summary>
        public static async Task ToPdfAsync(Guid messageId, string srcFullPath, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            var toPdfParam = new ToPdfParam { MessageId = messageId, FileName = Path.GetFileName(srcFullPath) };

            string zipFullPath;
            string tempDir;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                toPdfParam.StreamLength = stream.Length;

                var result = await Proxy.ToPdfAsync(toPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            }

            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// PDF转图片PDF
        /// </summary>
        public static async Task PdfToImagePdfAsync(Guid messageId, string srcFullPath, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            // Uses the same ToPdfParam shape as ToPdfAsync but calls the server's
            // PdfToImagePdfAsync. The result goes through the same zip, extract and copy steps.
            var toPdfParam = new ToPdfParam { MessageId = messageId, FileName = Path.GetFileName(srcFullPath) };

            string zipFullPath;
            string tempDir;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                toPdfParam.StreamLength = stream.Length;

                var result = await Proxy.PdfToImagePdfAsync(toPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            }

            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// pageNumList is passed to the server unchanged. Which pages come back is decided there,
        /// and the result arrives as a zip that is copied into tgtDir.
        /// </summary>
        public static async Task ExtractPdfPagesAsync(Guid messageId, string srcFullPath, string tgtDir, List<int> pageNumList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            var extractPdfParam = new ExtractPdfParam { MessageId = messageId, FileName = Path.GetFileName(srcFullPath), PageNumList = pageNumList };

            string zipFullPath;
            string tempDir;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                extractPdfParam.StreamLength = stream.Length;

                var result = await Proxy.ExtractPdfPagesAsync(extractPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            }

            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// Each PdfPageRotate entry is sent as given. The rotated output follows the same zip,
        /// extract and copy path.
        /// </summary>
        public static async Task PdfRotateAsync(Guid messageId, string srcFullPath, string tgtDir, List<PdfPageRotate> rotateList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            var pdfRotateParam = new PdfRotateParam { MessageId = messageId, FileName = Path.GetFileName(srcFullPath), RotateList = rotateList };

            string zipFullPath;
            string tempDir;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                pdfRotateParam.StreamLength = stream.Length;

                var result = await Proxy.PdfRotateAsync(pdfRotateParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            }

            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// Split output can be several files. All of them arrive in the one zip and all are copied
        /// into tgtDir.
        /// </summary>
        public static async Task SplitPdfAsync(Guid messageId, string srcFullPath, string tgtDir, List<int> pageNumList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            var splitPdfParam = new SplitPdfParam { MessageId = messageId, FileName = Path.GetFileName(srcFullPath), PageNumList = pageNumList };

            string zipFullPath;
            string tempDir;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                splitPdfParam.StreamLength = stream.Length;

                var result = await Proxy.SplitPdfAsync(splitPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            }

            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// Opens every source and uploads them together. File names, stream lengths and streams are
        /// built in the same order as srcFullPathList, so index n in each list refers to the same
        /// file.
        /// </summary>
        public static async Task MergePdfAsync(Guid messageId, List<string> srcFullPathList, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            var fileNameList = new List<string>();

            foreach (var srcFullPath in srcFullPathList) {
                fileNameList.Add(Path.GetFileName(srcFullPath));
            }

            var mergePdfParam = new MergePdfParam { MessageId = messageId, FileNameList = fileNameList };
            var streamList = new List<Stream>();
            var streamLengthList = new List<long>();
            string zipFullPath;
            string tempDir;

            try {
                foreach (var srcFullPath in srcFullPathList) {
                    // Streams are opened inside the try, so if a later File.Open throws, the
                    // streams already opened are still closed by the finally block.
                    var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                    streamList.Add(stream);
                    streamLengthList.Add(stream.Length);
                }

                mergePdfParam.StreamLengthList = streamLengthList;

                var result = await Proxy.MergePdfAsync(mergePdfParam, streamList, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            } finally {
                // The sources are closed once the result has been downloaded, or the job has failed.
                foreach (var stream in streamList) {
                    stream.Close();
                    stream.Dispose();
                }
            }

            // Extraction runs after the finally block, so the sources are already closed while the
            // result is unpacked and copied.
            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// Word合并
        /// </summary>
        public static async Task MergeWordAsync(Guid messageId, List<string> srcFullPathList, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            // Works like MergePdfAsync: names, lengths and streams are kept in srcFullPathList
            // order and all closed in the finally block. The call goes to the server's
            // MergeWordAsync operation.
            var fileNameList = new List<string>();

            foreach (var srcFullPath in srcFullPathList) {
                fileNameList.Add(Path.GetFileName(srcFullPath));
            }

            var mergeWordParam = new MergeWordParam { MessageId = messageId, FileNameList = fileNameList };
            var streamList = new List<Stream>();
            var streamLengthList = new List<long>();
            string zipFullPath;
            string tempDir;

            try {
                foreach (var srcFullPath in srcFullPathList) {
                    var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                    streamList.Add(stream);
                    streamLengthList.Add(stream.Length);
                }

                mergeWordParam.StreamLengthList = streamLengthList;

                var result = await Proxy.MergeWordAsync(mergeWordParam, streamList, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            } finally {
                foreach (var stream in streamList) {
                    stream.Close();
                    stream.Dispose();
                }
            }

            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// Word拆分
        /// </summary>
        public static async Task SplitWordAsync(Guid messageId, string srcFullPath, string tgtDir, List<int> pageNumList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            // Same single-file path as SplitPdfAsync, with pageNumList passed to the server's
            // SplitWordAsync operation.
            var splitWordParam = new SplitWordParam { MessageId = messageId, FileName = Path.GetFileName(srcFullPath), PageNumList = pageNumList };

            string zipFullPath;
            string tempDir;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                splitWordParam.StreamLength = stream.Length;

                var result = await Proxy.SplitWordAsync(splitWordParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            }

            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// Word页数
        /// </summary>
        public static async Task<int> GetWordPageCountAsync(Guid messageId, string srcFullPath, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            // Uploads the document and returns the page count from the server. Nothing is
            // downloaded or written, yet the CopyFile step is still reported at 100 so progress
            // ends the same way as the other tools.
            var wordPageParam = new WordPageParam { MessageId = messageId, FileName = Path.GetFileName(srcFullPath) };

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                wordPageParam.StreamLength = stream.Length;

                var result = await Proxy.GetWordPageCountAsync(wordPageParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                cb?.Set(CS_PdfConvertStep.CopyFile, 100);
                return result;
            }
        }

        /// <summary>
        /// Both passwords are placed in the parameter object as given and sent with the upload. The
        /// protected file comes back through the usual zip, extract and copy path.
        /// </summary>
        public static async Task EncryptPdfAsync(Guid messageId, string srcFullPath, string tgtDir, string openPwd, string modifyPwd, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            var encryptPdfParam = new EncryptPdfParam { MessageId = messageId, FileName = Path.GetFileName(srcFullPath), OpenPwd = openPwd, ModifyPwd = modifyPwd };

            string zipFullPath;
            string tempDir;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                encryptPdfParam.StreamLength = stream.Length;

                var result = await Proxy.EncryptPdfAsync(encryptPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            }

            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// This is the reverse of EncryptPdfAsync, with the same parameters and the same download
        /// path.
        /// </summary>
        public static async Task DecryptPdfAsync(Guid messageId, string srcFullPath, string tgtDir, string openPwd, string modifyPwd, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default) {
            var decryptPdfParam = new DecryptPdfParam { MessageId = messageId, FileName = Path.GetFileName(srcFullPath), OpenPwd = openPwd, ModifyPwd = modifyPwd };

            string zipFullPath;
            string tempDir;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                decryptPdfParam.StreamLength = stream.Length;

                var result = await Proxy.DecryptPdfAsync(decryptPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);

                using (result.Stream) {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");

                    await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_PdfConvertStep.DonwloadConvertedFile, i), token);
                }
            }

            var ex = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, ex);

            DirectoryHelper.CopyFolder(ex, tgtDir);

            cb?.Set(CS_PdfConvertStep.CopyFile, 100);
        }

        /// <summary>
        /// Uploads a file into the memory library given by memoryLibId. Server progress goes to an
        /// empty lambda, so callers get no progress, and nothing comes back but completion or an
        /// exception.
        /// </summary>
        public static async Task ImportMemoryLibAsync(Guid messageId, long memoryLibId, string srcFullPath, CancellationToken token = default) {
            var iparam = new ImportMemoryLibParam();
            iparam.MessageId = messageId;
            iparam.MemoryLibId = memoryLibId;
            iparam.InputFileName = Path.GetFileName(srcFullPath);

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                iparam.StreamLength = stream.Length;

                await Proxy.ImportMemoryLibAsync(iparam, stream, i => { }, token);
            }
        }

        /// <summary>
        /// Unlike MergeTranslateFileAsync, nothing is uploaded here; the server translates a file
        /// it already holds under fileLibId. The result is downloaded as a zip into a folder named
        /// after the target file, the archive's Tgt entry is copied into tgtDir, and that path is
        /// returned.
        /// </summary>
        public static async Task<string> TranslateFileByFileLibId(Guid messageId, long fileLibId, string tgtDir, bool isBilingual, bool? isSrcBefore, bool isSaveDebugXlsx, TranslateMode translateMode, Action<StepInfo<CS_TranslateStep>> cb = null, CancellationToken token = default) {
            var ep = new ExportFileParam();
            ep.MessageId = messageId;
            ep.FileLibId = fileLibId;
            ep.IsBilingual = isBilingual;
            ep.IsSrcBefore = isSrcBefore;
            ep.IsSaveDebugXlsx = isSaveDebugXlsx;
            ep.TranslateMode = translateMode;

            var result = await Proxy.TranslateFileByFileLibIdAsync(ep, i => cb?.Invoke(i.To<CS_TranslateStep>()), token);

            string zipFullPath;
            string tempDir;
            string tgtFileName;

            using (result.Stream) {
                tgtFileName = result.TgtFileName;

                // GetTgtDir creates the folder before DownloadAsync writes the zip into it.
                tempDir = GetTgtDir(result.TgtFileName);
                zipFullPath = Path.Combine(tempDir, "Download.zip");

                await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_TranslateStep.DonwloadFile, i), token);
            }

            // The zip is extracted next to itself and then deleted, leaving only the extracted
            // entries in tempDir.
            ZipFile.ExtractToDirectory(zipFullPath, tempDir);
            await FileHelper.DeleteFileAsync(zipFullPath);

            // The archive is expected to hold an entry named Tgt plus the target's extension. For
            // a TgtFileName of report.docx, this reads tempDir/Tgt.docx.
            var tgtPath = Path.Combine(tempDir, "Tgt" + Path.GetExtension(tgtFileName));

            // CombineInDir rejects names that escape tgtDir, and GetNotExistFilePath supplies the
            // final path. Unlike ExtractAsync, this method does not create tgtDir, so that folder
            // must already exist.
            var tgt = CombineInDir(tgtDir, tgtFileName).GetNotExistFilePath();
            File.Copy(tgtPath, tgt);

            cb?.Set(CS_TranslateStep.CopyFile, 100);

            return tgt;
        }

        /// <summary>
        /// A WebAppClient is built from the three arguments on each call, and its result is
        /// returned unchanged; the RPC proxy is not used.
        /// </summary>
        public static async Task<string> CreateChatUrl(string baseAddress, string account, string pwd) {
            var client = new WebAppClient(baseAddress, account, pwd);
            return await client.CreateChatUrlAsync();
        }

        /// <summary>
        /// Uploads the source with every translation option, and returns only the server's
        /// SplitCount. That value is the number of parts TranslateFileAsync must then fetch by
        /// index, 0 to SplitCount − 1.
        /// </summary>
        private static async Task<int> PreTranslateFileAsync(Guid messageId, bool isDetectSrcLanguage, string srcFullPath, TgtFileTypeForPdfOrImage tgtFileTypeForPdfOrImage, LanguageType srcLanguageType, LanguageType tgtLanguageType, bool isBilingual = false, bool? isSrcBefore = null, string engineType = null, bool isSaveDebugXlsx = false, TranslateMode translateMode = TranslateMode.Normal, int? splitPages = null, int? previousPages = null, Action<StepInfo<CS_PreTranslateStep>> cb = null, CancellationToken token = default) {
            var pparam = new PreTranslateFileParam();
            pparam.MessageId = messageId;
            pparam.FileName = Path.GetFileName(srcFullPath);
            pparam.SrcLanguageType = srcLanguageType;
            pparam.TgtLanguageType = tgtLanguageType;
            pparam.IsBilingual = isBilingual;
            pparam.IsSrcBefore = isSrcBefore;
            pparam.IsSaveDebugXlsx = isSaveDebugXlsx;
            pparam.TranslateEngineType = engineType;
            pparam.IsDetectSrcLanguage = isDetectSrcLanguage;
            pparam.TgtFileTypeForPdfOrImage = tgtFileTypeForPdfOrImage;
            pparam.SplitPages = splitPages;
            pparam.PreviousPages = previousPages;
            pparam.TranslateMode = translateMode;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                pparam.StreamLength = stream.Length;

                var result = await Proxy.PreTranslateFileAsync(pparam, stream, i => cb?.Invoke(i.To<CS_PreTranslateStep>()), token);

                return result.SplitCount;
            }
        }

        /// <summary>
        /// Fetches one translated part by index, downloads its zip into a folder named after the
        /// part's file name, and extracts it to a new path in tgtDir. The returned path is that new
        /// file.
        /// </summary>
        private static async Task<string> TranslateFileAsync(Guid messageId, int index, string tgtDir, Action<StepInfo<CS_TranslateStep>> cb, CancellationToken token) {
            var tparam = new TranslateFileParam();
            tparam.MessageId = messageId;
            tparam.Index = index;

            // cb is called here without a null check. MergeTranslateFileAsync always passes a
            // lambda, but any other caller has to do the same.
            var result = await Proxy.TranslateFileAsync(tparam, i => cb(i.To<CS_TranslateStep>()), token);

            string zipFullPath;
            string tempDir;
            string tgtFileName;

            using (result.Stream) {
                tgtFileName = result.TgtFileName;
                tempDir = GetTgtDir(result.TgtFileName);
                zipFullPath = Path.Combine(tempDir, "Download.zip");

                await DownloadAsync(result.Stream, result.StreamLength, zipFullPath, i => cb?.Set(CS_TranslateStep.DonwloadFile, i), token);
            }

            var tgtPath = await ExtractAsync(tgtDir, zipFullPath, tempDir, tgtFileName);
            cb?.Set(CS_TranslateStep.CopyFile, 100);

            return tgtPath;
        }

        /// <summary>
        /// The merged file is downloaded straight to its final path in tgtDir, with no zip or temp
        /// folder. That path is fixed from TgtFileName before the download starts.
        /// </summary>
        private static async Task<string> MergeFileAsync(Guid messageId, string tgtDir, Action<StepInfo<CS_MergeFileStep>> cb, CancellationToken token) {
            var mparam = new MergeFileParam();
            mparam.MessageId = messageId;

            var result = await Proxy.MergeFileAsync(mparam, i => cb?.Invoke(i.To<CS_MergeFileStep>()), token);

            var tgtPath = CombineInDir(tgtDir, result.TgtFileName).GetNotExistFilePath();

            using (result.Stream) {
                await DownloadAsync(result.Stream, result.StreamLength, tgtPath, i => cb?.Set(CS_MergeFileStep.DonwloadFile, i), token);
            }

            return tgtPath;
        }

        /// <summary>
        /// Any existing file at tgtFullPath is deleted first, with errors logged rather than
        /// thrown, given the false argument. The server stream is then copied to disk, and progress
        /// is reported as a percentage of streamLength.
        /// </summary>
        private static async Task DownloadAsync(Stream stream, long streamLength, string tgtFullPath, Action<double> prog, CancellationToken token) {
            await FileHelper.DeleteFileAsync(tgtFullPath, Log.Error, false);
            // streamLength comes from the server result rather than from the stream, so the
            // transfer uses it as the total. The third StreamPath argument is 80 * 1024, which is
            // 81,920.
            var tf = new SimpleTransfer(new TransferPath(new SourcePath(new StreamPath(stream, streamLength, 80 * 1024)), new TargetPath(new LocalDiskPath(tgtFullPath), true)), transferType: 0);
            // Progress events are handed to ra.Post rather than passed to prog directly. The
            // RateAction is disposed once the transfer finishes or throws.
            using (var ra = new RateAction(500)) {
                tf.Progress += (sender, args) => {
                    ra.Post(() => prog(OtherExtensions.GetProgressPercent(args.CurrSize, args.TotalSize)));
                };
                await tf.TransferAsync(token);
            }
        }

        /// <summary>
        /// Unpacks a downloaded part and copies its Tgt entry into tgtDir under the server's file
        /// name, creating missing parent folders first. The zip is deleted after extraction, but
        /// the extracted temp files are left in place.
        /// </summary>
        private static async Task<string> ExtractAsync(string tgtDir, string zipFullPath, string tempDir, string tgtFileName) {
            ZipFile.ExtractToDirectory(zipFullPath, tempDir);
            await FileHelper.DeleteFileAsync(zipFullPath);

            var tmpPath = Path.Combine(tempDir, "Tgt" + Path.GetExtension(tgtFileName));

            //不覆盖，自动追加序号
            var tgtPath = CombineInDir(tgtDir, tgtFileName).GetNotExistFilePath();
            // The parent is taken from the final path rather than from tgtDir, so a name holding a
            // subfolder inside tgtDir also gets that subfolder created.
            var parentDir = Path.GetDirectoryName(tgtPath);

            if (!Directory.Exists(parentDir)) {
                Directory.CreateDirectory(parentDir);
            }

            File.Copy(tmpPath, tgtPath);

            return tgtPath;
        }

        /// <summary>
        /// Joins a folder and a server-supplied file name, and throws IOException when the result
        /// resolves outside the folder. The check compares full paths case-insensitively against
        /// the folder plus one trailing separator.
        /// </summary>
        private static string CombineInDir(string dir, string fileName) {
            var path = Path.Combine(dir, fileName);
            // The added separator stops sibling folders from matching by prefix. For dir C:\out
            // the base becomes C:\out\, so C:\outer\a.docx fails the check while C:\out\a.docx
            // passes. An empty dir resolves against the current directory.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // Examples: with dir C:\out and fileName ..\x.docx, the full path is C:\x.docx and it
            // is rejected. A rooted fileName such as D:\x.docx replaces dir in Path.Combine and is
            // rejected as well.
            if (!Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("The target file name points outside the target folder: " + fileName);
            }

            return path;
        }

        /// <summary>
        /// The folder is only named here and not created. Later steps create it as they write into
        /// it.
        /// </summary>
        private static string GetNewTempDir() {
            return Path.Combine(_tempFolder, OtherExtensions.GetTimeStampString());
        }

        /// <summary>
        /// Builds a folder under _tempFolder named after fileName without its extension. For
        /// report.docx the name is report, passed through GetNotExistDirPath. The folder is created
        /// before it is returned.
        /// </summary>
        private static string GetTgtDir(string fileName) {
            var tempDir = Path.Combine(_tempFolder, Path.GetFileNameWithoutExtension(fileName)).GetNotExistDirPath();
            Directory.CreateDirectory(tempDir);

            return tempDir;
        }

        #region event

        private static void ClientDisConnected(object sender, EventArgs e) {
            Log.Info("DisConnected.");
            OnDisConnected();
        }

        private static void ClientProxyConnected(object sender, EventArgs e) {
            Log.Info("Connected.");
            OnConnected();
        }

        /// <summary>
        /// Called for each periodic heartbeat started in ConnectAsync. It goes through the
        /// _clientProxy field rather than the arg it receives, and writes a line to the console
        /// each time.
        /// </summary>
        private static async Task ClientProxyHeartbeat(ClientProxy<IClientService> arg) {
            Console.WriteLine("ClientProxyHeartbeat");
            await _clientProxy.Proxy.HeartbeatAsync();
        }

        /// <summary>
        /// Only UserLoginedOnOtherPlaceException is passed on. Any other exception reported by the
        /// proxy is ignored here.
        /// </summary>
        private static void ClientExceptionInvoked(object sender, EventArgsT<Exception> e) {
            if (e.Value is UserLoginedOnOtherPlaceException) {
                OnAccountLoginedOnOtherPlace();
            }
        }

        private static void OnConnected() {
            Connected?.Invoke(null, EventArgs.Empty);
        }

        private static void OnDisConnected() {
            DisConnected?.Invoke(null, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// A merge is needed only when there is more than one part and the last part is .docx or
        /// .pptx. The match is case-sensitive, so .DOCX does not count. Example: 3 parts ending in
        /// .xlsx give false, and the caller keeps the last part's path.
        /// </summary>
        private static bool NeedMergeFile(string tgtPath, int count) {
            var ext = Path.GetExtension(tgtPath);

            return (ext is ".docx" or ".pptx") && count > 1;
        }

        /// <summary>
        /// Declared internal so other code in the assembly can raise the event directly as well as
        /// through ClientExceptionInvoked.
        /// </summary>
        internal static void OnAccountLoginedOnOtherPlace() {
            AccountLoginedOnOtherPlace?.Invoke(null, EventArgs.Empty);
        }
    }
}
