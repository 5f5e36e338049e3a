using System;
using System.IO;

namespace Lib.Base {
    public static class OtherExtensions {
        /// <summary>
        /// curr of total as a percent; an empty total counts as done.
        /// </summary>
        public static double GetProgressPercent(long curr, long total) {
            return total <= 0 ? 100 : curr * 100.0 / total;
        }

        /// <summary>
        /// The current time to the millisecond, usable as a file or folder name.
        /// </summary>
        public static string GetTimeStampString() {
            return DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }

        /// <summary>
        /// The path itself when no file or folder stands there, else "name(n).ext" with the first free n.
        /// </summary>
        public static string GetNotExistFilePath(this string path) {
            var dir = Path.GetDirectoryName(path) ?? "";
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);

            for (var n = 1; Exists(path); ++n) {
                path = Path.Combine(dir, name + "(" + n + ")" + ext);
            }

            return path;
        }

        /// <summary>
        /// The folder path itself when nothing stands there, else "path(n)" with the first free n.
        /// </summary>
        public static string GetNotExistDirPath(this string path) {
            var result = path;

            for (var n = 1; Exists(result); ++n) {
                result = path + "(" + n + ")";
            }

            return result;
        }

        private static bool Exists(string path) {
            return File.Exists(path) || Directory.Exists(path);
        }
    }
}
