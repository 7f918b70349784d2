/*
 * Holds the outcome of one image download: a settable event-args form used inside the downloaders,
 * and an immutable DownloadCompleted handed to request callbacks.
 */
using System;
using System.ComponentModel;

namespace Pelnemex.Data.Helpers
{
    public class DownloadDataEventArgs : AsyncCompletedEventArgs
    {
        public DownloadDataEventArgs() : this(null, null, null)
        {
        }

        /// <summary>
        /// The error goes to the base with cancelled false and no user state; the settable
        /// properties here are what OnDownloadComplete reads.
        /// </summary>
        public DownloadDataEventArgs(byte[] result, Exception error, IImageRequest imageRequest) : base(error, false, null)
        {
            ImageRequest = imageRequest;
            Result = result;
            Error = error;
        }

        public byte[] Result { get; set; }
        public Exception Error { get; set; }
        public IImageRequest ImageRequest { get; set; }
    }

    /// <summary>
    /// A read-only copy of result, error and request, built in OnDownloadComplete for
    /// WhenCompleteDo.
    /// </summary>
    public class DownloadCompleted
    {
        public IImageRequest ImageRequest { get; private set; }

        public Exception Error { get; private set; }

        public byte[] Result { get; private set; }

        public DownloadCompleted(byte[] result, Exception error, IImageRequest imageRequest)
        {
            Error = error;
            Result = result;
            ImageRequest = imageRequest;
        }
    }
}
