/*
 * The subset of WebClient the downloaders use, so a factory can supply another implementation.
 */
using System;
using System.Net;
using System.Net.Cache;

namespace Pelnemex.Data.Helpers.Web
{
    public interface IWebClient : IDisposable
    {
        RequestCachePolicy CachePolicy { get; set; }
        IWebProxy Proxy { get; set; }
        WebHeaderCollection ResponseHeaders { get; }
        void DownloadDataAsync(Uri address);
        byte[] DownloadData(Uri address);
        event DownloadDataCompletedEventHandler DownloadDataCompleted;
    }
}
