using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.Transfer {
    /// <summary>A stream of a known length, read in blocks of BlockSize bytes.</summary>
    public record StreamPath(Stream Stream, long Length, int BlockSize);

    public record LocalDiskPath(string FullPath);

    public record SourcePath(StreamPath Stream);

    public record TargetPath(LocalDiskPath Disk, bool Overwrite);

    public record TransferPath(SourcePath Source, TargetPath Target);

    public class TransferProgressEventArgs : EventArgs {
        public long CurrSize { get; set; }
        public long TotalSize { get; set; }
    }

    /// <summary>
    /// Copies a source stream to a file on disk block by block, reporting after each block.
    /// </summary>
    public class SimpleTransfer {
        private readonly TransferPath _path;

        /// <param name="transferType">0, a plain copy, is the only kind.</param>
        public SimpleTransfer(TransferPath path, int transferType) {
            _path = path;
        }

        public event EventHandler<TransferProgressEventArgs> Progress;

        /// <summary>
        /// Creates the target's folder when missing. A target that exists is replaced only when
        /// the target path allows overwriting, else an IOException is thrown.
        /// </summary>
        public async Task TransferAsync(CancellationToken token) {
            var src = _path.Source.Stream;
            var tgt = _path.Target.Disk.FullPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(tgt)));

            using (var file = new FileStream(tgt, _path.Target.Overwrite ? FileMode.Create : FileMode.CreateNew)) {
                var buffer = new byte[src.BlockSize];
                long curr = 0;
                int read;

                while (curr < src.Length && (read = await src.Stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, src.Length - curr), token)) > 0) {
                    await file.WriteAsync(buffer, 0, read, token);
                    curr += read;
                    Progress?.Invoke(this, new TransferProgressEventArgs { CurrSize = curr, TotalSize = src.Length });
                }
            }
        }
    }
}
