using System;

namespace Core.ClientService.DataContract {
    // Each enum's first member (0) is the step the server reports; the others are the client's.

    public enum CS_PdfConvertStep {
        Convert,
        DonwloadConvertedFile,
        CopyFile
    }

    public enum CS_PreTranslateStep {
        PreTranslate
    }

    public enum CS_TranslateStep {
        Translate,
        DonwloadFile,
        CopyFile
    }

    public enum CS_MergeFileStep {
        Merge,
        DonwloadFile
    }

    public enum CS_MergeTranslateStep {
        PreTranslate,
        Translate,
        TranslateSplitFile,
        Merge,
        DonwloadMergedFile
    }

    /// <summary>
    /// What the service's progress callbacks carry: the step's number and its percent.
    /// </summary>
    public class ProgressInfo {
        public int Step { get; set; }
        public double Percent { get; set; }

        public StepInfo<T> To<T>() where T : Enum {
            return new StepInfo<T> { Step = (T)Enum.ToObject(typeof(T), Step), Percent = Percent };
        }
    }

    public class StepInfo {
        public double Percent { get; set; }
        /// <summary>The part's index, for a step that runs once per part.</summary>
        public int? Index { get; set; }
        /// <summary>The progress of the inner job that this step runs.</summary>
        public StepInfo Inner { get; set; }
    }

    public class StepInfo<T> : StepInfo {
        public T Step { get; set; }

        public override string ToString() {
            return Step + (Index == null ? "" : " part " + Index) + " " + Percent.ToString("0") + "%" + (Inner == null ? "" : " (" + Inner + ")");
        }
    }

    public static class StepInfoExtensions {
        public static void Set<T>(this Action<StepInfo<T>> cb, T step, double percent) {
            cb(new StepInfo<T> { Step = step, Percent = percent });
        }

        public static void Set<T>(this Action<StepInfo<T>> cb, T step, StepInfo inner) {
            cb(new StepInfo<T> { Step = step, Percent = inner.Percent, Inner = inner });
        }

        public static void Set<T>(this Action<StepInfo<T>> cb, T step, int index, StepInfo inner) {
            cb(new StepInfo<T> { Step = step, Percent = inner.Percent, Index = index, Inner = inner });
        }
    }

    public static class Prog {
        /// <summary>
        /// The per-part step: a single part is the whole translation, several are split parts.
        /// </summary>
        public static CS_MergeTranslateStep Get_CS_MergeTranslateStep(int count) {
            return count == 1 ? CS_MergeTranslateStep.Translate : CS_MergeTranslateStep.TranslateSplitFile;
        }
    }
}
