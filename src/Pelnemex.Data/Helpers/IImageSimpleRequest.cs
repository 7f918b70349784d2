/*
 * Per-image state that the downloaders update: source address, loading and completion flags, bytes
 * and a completion callback.
 */
using System;
using Pelnemex.Data.Helpers.Web;

namespace Pelnemex.Data.Helpers
{
    public interface IImageSimpleRequest
    {     
        bool Succeeded { get; set; }
        string Id { get; }
        int Width { get; }
        int Height { get; }
        bool IsLoading { get; set; }
        bool IsCompleted { get; set; }
        byte[] ImageStreamBytes { get; set; }
        Uri Source { get; }
        /// <summary>
        /// Called after each download; ImageRequest sets a default that fills in Succeeded,
        /// IsCompleted and IsLoading.
        /// </summary>
        Action<IWebClient, DownloadCompleted> WhenCompleteDo { get; set; }
    }
}
