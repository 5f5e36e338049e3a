namespace Core.Model {
    public enum LanguageType {
        English,
        Chinese
    }

    public enum TranslateMode {
        Normal
    }

    public enum TgtFileTypeForPdfOrImage {
        Word,
        Pdf
    }
}

namespace Core.Model.PdfConvert {
    /// <summary>
    /// The format a PDF is converted to.
    /// </summary>
    public enum PdfConvertType {
        Word,
        Excel,
        PowerPoint
    }

    public enum PdfConvertMode {
        Normal
    }

    [System.Flags]
    public enum PdfFixSettings {
        None = 0
    }

    public class PdfPageRotate {
        /// <summary>1-based.</summary>
        public int PageNum { get; set; }
        /// <summary>Clockwise, a multiple of 90.</summary>
        public int Angle { get; set; }
    }
}
