using System;
using System.IO;
using System.Threading.Tasks;

namespace Lib.Base {
    public static class FileHelper {
        /// <summary>
        /// Deletes the file if it is there. A failure goes to errorLog, and is thrown unless
        /// throwOnError is false.
        /// </summary>
        public static Task DeleteFileAsync(string path, Action<string> errorLog = null, bool throwOnError = true) {
            return Task.Run(() => {
                try {
                    if (File.Exists(path)) {
                        File.Delete(path);
                    }
                } catch (Exception e) {
                    errorLog?.Invoke("Delete " + path + " failed: " + e.Message);

                    if (throwOnError) {
                        throw;
                    }
                }
            });
        }
    }

    public static class DirectoryHelper {
        /// <summary>
        /// Copies the folder's files and subfolders into tgt, creating it, and overwriting files of
        /// the same name.
        /// </summary>
        public static void CopyFolder(string src, string tgt) {
            Directory.CreateDirectory(tgt);

            foreach (var file in Directory.GetFiles(src)) {
                File.Copy(file, Path.Combine(tgt, Path.GetFileName(file)), true);
            }

            foreach (var dir in Directory.GetDirectories(src)) {
                CopyFolder(dir, Path.Combine(tgt, Path.GetFileName(dir)));
            }
        }
    }
}
