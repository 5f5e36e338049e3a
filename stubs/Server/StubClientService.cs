// Stand-in for the back-end server's service: the PDF and Word jobs run for real (PDFsharp,
// Open XML SDK); conversion and translation engines are not rebuilt (see Documents.cs).
using Core.ClientService.DataContract;
using Lib.Log;
using NetRpc.Grpc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Stubs.Server.Documents;

namespace Stubs.Server {
    public class StubClientService : IClientService {
        private static readonly LogWrapper Log = new LogWrapper("StubServer");

        private static readonly Dictionary<string, (string Password, UserEncryptionType Type, string DonglePassword)> Users = new() {
            ["plain"] = ("plain-pwd", UserEncryptionType.None, null),
            ["hardware"] = ("hardware-pwd", UserEncryptionType.Hardware, null),
            ["dongle-hardware"] = ("dongle-hardware-pwd", UserEncryptionType.Dongle | UserEncryptionType.Hardware, "dongle-hardware-key"),
            ["dongle"] = ("dongle-pwd", UserEncryptionType.Dongle, "dongle-key")
        };

        private static readonly string[] ConvertExtensions = { ".docx", ".xlsx", ".pptx" };

        private readonly ConcurrentDictionary<string, Session> _sessions = new();
        private readonly ConcurrentDictionary<Guid, TranslateJob> _jobs = new();
        private long _lastFileLibId;

        /// <summary>The file library: id to file name and bytes.</summary>
        public ConcurrentDictionary<long, (string Name, byte[] Data)> FileLib { get; } = new();

        /// <summary>The imported memory libraries: id to file name and bytes.</summary>
        public ConcurrentDictionary<long, (string Name, byte[] Data)> MemoryLib { get; } = new();

        /// <summary>The web app's sign-in: a new token, or null when refused.</summary>
        public string SignIn(string account, string password) {
            return account != null && Users.TryGetValue(account, out var user) && user.Password == password ? Guid.NewGuid().ToString("N") : null;
        }

        public Task<UserTypeResult> GetUserType(string userName) {
            if (!Users.TryGetValue(userName, out var user)) {
                throw new ArgumentException("Unknown user " + userName);
            }

            var sid = Guid.NewGuid().ToString("N");
            _sessions[sid] = new Session { UserName = userName };

            return Task.FromResult(new UserTypeResult { SessionId = sid, Type = user.Type, DongleUserPassword = user.DonglePassword, DongleToken = Guid.NewGuid().ToString("N") });
        }

        /// <summary>
        /// Logs the session of the sid header in; the user's sessions logged in before are then
        /// logged in elsewhere.
        /// </summary>
        public Task<ClientLoginResult> LoginAsync(string userName, string password, LoginApp app, DomainType type, byte[] encryptData, MachineCode machineCode, string twoLetterISOLanguageName) {
            var session = GetSession(false);

            if (session?.UserName != userName || Users[userName].Password != password) {
                throw new UnauthorizedAccessException("Wrong user name or password.");
            }

            var userType = Users[userName].Type;

            if (userType.HasFlag(UserEncryptionType.Hardware) && string.IsNullOrEmpty(machineCode?.Code)) {
                throw new UnauthorizedAccessException("This user needs a machine code.");
            }

            if (userType == UserEncryptionType.Dongle && encryptData == null) {
                throw new UnauthorizedAccessException("This user needs the dongle's data.");
            }

            foreach (var other in _sessions.Values.Where(s => s.UserName == userName && s.LoggedIn)) {
                other.LoggedInElsewhere = true;
            }

            session.LoggedIn = true;
            return Task.FromResult(new ClientLoginResult { UserName = userName });
        }

        public Task HeartbeatAsync() {
            GetSession(false);
            return Task.CompletedTask;
        }

        public Task<FileResult> PdfConvertAsync(PdfConvertParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => Zip((Name(param.FileName, "", ConvertExtensions[(int)param.PdfConvertType]), Read(stream))));
        }

        public Task<FileResult> ToPdfAsync(ToPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => Zip((Name(param.FileName, "", ".pdf"), Read(stream))));
        }

        public Task<FileResult> PdfToImagePdfAsync(ToPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => Zip((Name(param.FileName, "_image", ".pdf"), Read(stream))));
        }

        public Task<FileResult> ExtractPdfPagesAsync(ExtractPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => Zip((Name(param.FileName, "_extract"), PdfPages(Read(stream), param.PageNumList))));
        }

        public Task<FileResult> PdfRotateAsync(PdfRotateParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => Zip((Name(param.FileName, "_rotate"), RotatePdf(Read(stream), param.RotateList))));
        }

        public Task<FileResult> SplitPdfAsync(SplitPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => {
                var data = Read(stream);
                return Zip(param.PageNumList.Select(n => (Name(param.FileName, "_" + n), PdfPages(data, new[] { n }))).ToArray());
            });
        }

        public Task<FileResult> MergePdfAsync(MergePdfParam param, List<Stream> streams, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => Zip((Name(param.FileNameList[0], "_merge"), MergePdf(streams.Select(Read)))));
        }

        public Task<FileResult> MergeWordAsync(MergeWordParam param, List<Stream> streams, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => Zip((Name(param.FileNameList[0], "_merge"), MergeWord(streams.Select(Read).ToList()))));
        }

        public Task<FileResult> SplitWordAsync(SplitWordParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => {
                var data = Read(stream);
                return Zip(param.PageNumList.Select(n => (Name(param.FileName, "_" + n), WordPages(data, n - 1, n))).ToArray());
            });
        }

        public Task<int> GetWordPageCountAsync(WordPageParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => WordPageCount(Read(stream)));
        }

        public Task<FileResult> EncryptPdfAsync(EncryptPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => Zip((Name(param.FileName, "_encrypt"), EncryptPdf(Read(stream), param.OpenPwd, param.ModifyPwd))));
        }

        public Task<FileResult> DecryptPdfAsync(DecryptPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => Zip((Name(param.FileName, "_decrypt"), DecryptPdf(Read(stream), param.ModifyPwd))));
        }

        public Task ImportMemoryLibAsync(ImportMemoryLibParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync<object>(cb, () => {
                MemoryLib[param.MemoryLibId] = (param.InputFileName, Read(stream));
                Log.Info("Imported " + param.InputFileName + " into memory library " + param.MemoryLibId);
                return null;
            });
        }

        public Task<FileResult> TranslateFileByFileLibIdAsync(ExportFileParam param, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => {
                if (!FileLib.TryGetValue(param.FileLibId, out var file)) {
                    throw new ArgumentException("Unknown file library id " + param.FileLibId);
                }

                return ZipAsTgt(Name(file.Name, "_translated"), file.Data);
            });
        }

        /// <summary>
        /// Keeps the upload for the parts and in the file library; the parts are its pages (for
        /// .docx, else 1) by SplitPages, rounded up.
        /// </summary>
        public Task<PreTranslateResult> PreTranslateFileAsync(PreTranslateFileParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => {
                var data = Read(stream);
                FileLib[Interlocked.Increment(ref _lastFileLibId)] = (param.FileName, data);
                var pages = IsDocx(param.FileName) ? WordPageCount(data) : 1;
                var count = param.SplitPages > 0 ? (pages + param.SplitPages.Value - 1) / param.SplitPages.Value : 1;
                _jobs[param.MessageId] = new TranslateJob { Param = param, Data = data, Parts = new byte[count][] };

                return new PreTranslateResult { SplitCount = count };
            });
        }

        /// <summary>
        /// The translation engine is not here: a translated part holds its text as it was.
        /// </summary>
        public Task<FileResult> TranslateFileAsync(TranslateFileParam param, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => {
                var job = _jobs[param.MessageId];
                var split = job.Param.SplitPages ?? 0;
                var part = IsDocx(job.Param.FileName) && split > 0 ? WordPages(job.Data, param.Index * split, (param.Index + 1) * split) : job.Data;
                job.Parts[param.Index] = part;

                return ZipAsTgt(Name(job.Param.FileName, "_" + job.Param.TgtLanguageType + "_" + (param.Index + 1)), part);
            });
        }

        public Task<FileResult> MergeFileAsync(MergeFileParam param, Action<ProgressInfo> cb, CancellationToken token) {
            return RunAsync(cb, () => {
                var job = _jobs[param.MessageId];
                var data = IsDocx(job.Param.FileName) ? MergeWord(job.Parts.ToList()) : job.Parts.SelectMany(p => p).ToArray();

                return new FileResult { Stream = new MemoryStream(data), StreamLength = data.Length, TgtFileName = Name(job.Param.FileName, "_" + job.Param.TgtLanguageType) };
            });
        }

        /// <summary>
        /// Runs a file job of a logged-in session, reporting the server's step (0) at 100.
        /// </summary>
        private Task<T> RunAsync<T>(Action<ProgressInfo> cb, Func<T> job) {
            GetSession(true);
            var result = job();
            cb(new ProgressInfo { Step = 0, Percent = 100 });

            return Task.FromResult(result);
        }

        private Session GetSession(bool mustBeLoggedIn) {
            var sid = RpcHost<IClientService>.Header?.GetValue("sid");
            var session = sid == null ? null : _sessions.GetValueOrDefault(sid);

            if (session?.LoggedInElsewhere == true) {
                throw new UserLoginedOnOtherPlaceException("The account " + session.UserName + " logged in elsewhere.");
            }

            if (mustBeLoggedIn && session?.LoggedIn != true) {
                throw new UnauthorizedAccessException("Not logged in.");
            }

            return session;
        }

        private class Session {
            public string UserName;
            public bool LoggedIn;
            public bool LoggedInElsewhere;
        }

        private class TranslateJob {
            public PreTranslateFileParam Param;
            public byte[] Data;
            public byte[][] Parts;
        }
    }
}
