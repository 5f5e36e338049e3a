/*
 * Request parameters for the IClientService calls, sent as JSON beside any uploaded streams. Every
 * class derives from FileParam, so each carries a message id, a file name and a stream length.
 * Shared bases then add the per-call fields: page lists, file lists, passwords and translation
 * options.
 */
using Core.Model;
using Core.Model.PdfConvert;
using System;
using System.Collections.Generic;

namespace Core.ClientService.DataContract {
    public class FileParam {
        public Guid MessageId { get; set; }
        public string FileName { get; set; }
        public long StreamLength { get; set; }
    }

    public class PdfConvertParam : FileParam {
        public PdfConvertType PdfConvertType { get; set; }
        public PdfConvertMode PdfConvertMode { get; set; }
        public PdfFixSettings PdfFixSettings { get; set; }
        public int BlockSize { get; set; }
        public LanguageType Language { get; set; }
    }

    /// <summary>
    /// PdfToImagePdfAsync takes this type as well, so a field added here reaches both calls.
    /// </summary>
    public class ToPdfParam : FileParam { }

    public class WordPageParam : FileParam { }

    public class PageListParam : FileParam {
        public List<int> PageNumList { get; set; }
    }

    public class ExtractPdfParam : PageListParam { }

    public class SplitPdfParam : PageListParam { }

    public class SplitWordParam : PageListParam { }

    public class PdfRotateParam : FileParam {
        public List<PdfPageRotate> RotateList { get; set; }
    }

    /// <summary>
    /// The names and lengths travel in the JSON, while the merge calls' List&lt;Stream&gt; carries
    /// the bytes separately, in request order.
    /// </summary>
    public class FileListParam : FileParam {
        public List<string> FileNameList { get; set; }
        public List<long> StreamLengthList { get; set; }
    }

    public class MergePdfParam : FileListParam { }

    public class MergeWordParam : FileListParam { }

    public class PasswordParam : FileParam {
        public string OpenPwd { get; set; }
        public string ModifyPwd { get; set; }
    }

    public class EncryptPdfParam : PasswordParam { }

    public class DecryptPdfParam : PasswordParam { }

    public class ImportMemoryLibParam : FileParam {
        public long MemoryLibId { get; set; }
        public string InputFileName { get; set; }
    }

    public class TranslateOptionParam : FileParam {
        public bool IsBilingual { get; set; }
        /// <summary>
        /// Nullable, so the JSON can carry null as a third state beside true and false.
        /// </summary>
        public bool? IsSrcBefore { get; set; }
        public bool IsSaveDebugXlsx { get; set; }
        public TranslateMode TranslateMode { get; set; }
    }

    public class ExportFileParam : TranslateOptionParam {
        public long FileLibId { get; set; }
    }

    public class PreTranslateFileParam : TranslateOptionParam {
        public LanguageType SrcLanguageType { get; set; }
        public LanguageType TgtLanguageType { get; set; }
        public string TranslateEngineType { get; set; }
        public bool IsDetectSrcLanguage { get; set; }
        public TgtFileTypeForPdfOrImage TgtFileTypeForPdfOrImage { get; set; }
        /// <summary>
        /// A null value is written as JSON null rather than left out, since System.Text.Json writes
        /// null properties by default.
        /// </summary>
        public int? SplitPages { get; set; }
        public int? PreviousPages { get; set; }
    }

    public class TranslateFileParam : FileParam {
        public int Index { get; set; }
    }

    public class MergeFileParam : FileParam { }
}
