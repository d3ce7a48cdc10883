using System;

namespace DalveLio.Core.Downloader
{
    /// <summary>
    /// Immutable progress snapshot. Its constructor enforces 0 &lt;= DownloadedSize &lt;= TotalSize
    /// and TotalSize &gt; 0.
    /// </summary>
    internal class FileDownloadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileDownloadProgressEventArgs"/> class.
        /// </summary>
        /// <param name="totalSize">Total number of bytes in a download.</param>
        /// <param name="downloadedSize">The number of bytes downloaded so far.</param>
        public FileDownloadProgressEventArgs(long totalSize, long downloadedSize)
        {
            if (totalSize <= 0)
            {
                throw new ArgumentException("The totalSize must be greater than 0", nameof(totalSize));
            }

            if (downloadedSize < 0)
            {
                throw new ArgumentException("The downloadedSize must be greater than or equal to 0", nameof(downloadedSize));
            }

            if (downloadedSize > totalSize)
            {
                // Can be hit if the server sends more bytes than it declared, because the read
                // loop does not clamp totalRead.
                throw new ArgumentException("The downloadedSize can not greater than totalSize");
            }

            TotalSize = totalSize;
            DownloadedSize = downloadedSize;
            // Fraction from 0 to 1, rounded to two places. For example, 1,234 of 10,000 bytes
            // gives 0.12.
            DownloadProgress = Math.Round((double)downloadedSize / totalSize, 2);
        }

        public long TotalSize { get; private set; }

        public long DownloadedSize { get; private set; }

        public double DownloadProgress { get; private set; }
    }
}
