/*
 * Declares the back-end calls a client makes, from login and heartbeat through PDF and Word
 * conversion, splitting, merging, encryption and translation. When this interface is the service
 * type of the NetRpc proxy and host, each call travels by its method name. Stream and List<Stream>
 * arguments go as raw bytes, the Action<ProgressInfo> returns as progress replies, and the
 * CancellationToken cancels the call. All other arguments go as one JSON array matched by
 * position. The host looks a method up by name alone, so each name here must stay unique.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Core.ClientService.DataContract {
    /// <summary>
    /// The back-end server's contract. Each file call takes its param, the upload (if any), a progress
    /// callback and a token.
    /// </summary>
    public interface IClientService {
        Task<UserTypeResult> GetUserType(string userName);
        Task<ClientLoginResult> LoginAsync(string userName, string password, LoginApp app, DomainType type, byte[] encryptData, MachineCode machineCode, string twoLetterISOLanguageName);
        /// <summary>
        /// Returns a plain Task, so the proxy answers it with no result instead of deserializing
        /// one.
        /// </summary>
        Task HeartbeatAsync();
        Task<FileResult> PdfConvertAsync(PdfConvertParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> ToPdfAsync(ToPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> PdfToImagePdfAsync(ToPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> ExtractPdfPagesAsync(ExtractPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> PdfRotateAsync(PdfRotateParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> SplitPdfAsync(SplitPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        /// <summary>
        /// Every upload stream of the request becomes this list, in the order the caller's list
        /// held them, so a method must not take both a Stream and a List&lt;Stream&gt;, or the
        /// first upload would reach it twice.
        /// </summary>
        Task<FileResult> MergePdfAsync(MergePdfParam param, List<Stream> streams, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> MergeWordAsync(MergeWordParam param, List<Stream> streams, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> SplitWordAsync(SplitWordParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task<int> GetWordPageCountAsync(WordPageParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> EncryptPdfAsync(EncryptPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> DecryptPdfAsync(DecryptPdfParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task ImportMemoryLibAsync(ImportMemoryLibParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        /// <summary>
        /// Has no stream argument, so only the param's JSON and the token go out; the returned
        /// FileResult's stream is filled from the reply's bytes.
        /// </summary>
        Task<FileResult> TranslateFileByFileLibIdAsync(ExportFileParam param, Action<ProgressInfo> cb, CancellationToken token);
        Task<PreTranslateResult> PreTranslateFileAsync(PreTranslateFileParam param, Stream stream, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> TranslateFileAsync(TranslateFileParam param, Action<ProgressInfo> cb, CancellationToken token);
        Task<FileResult> MergeFileAsync(MergeFileParam param, Action<ProgressInfo> cb, CancellationToken token);
    }
}
