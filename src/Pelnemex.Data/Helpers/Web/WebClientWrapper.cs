/*
 * Forwards every IWebClient member to the wrapped WebClient without adding behavior.
 */
using System;
using System.Net;
using System.Net.Cache;

namespace Pelnemex.Data.Helpers.Web
{
    public class WebClientWrapper : IWebClient
    {
        private readonly WebClient webClient;

        public WebClientWrapper(WebClient webClient)
        {
            this.webClient = webClient;
        }

        public WebHeaderCollection ResponseHeaders
        {
            get { return webClient.ResponseHeaders; }
        }

        public RequestCachePolicy CachePolicy
        {
            get { return webClient.CachePolicy; }
            set { webClient.CachePolicy = value; }
        }

        public IWebProxy Proxy
        {
            get { return webClient.Proxy; }
            set { webClient.Proxy = value; }
        }

        public void Dispose()
        {
            webClient.Dispose();
        }

        public void DownloadDataAsync(Uri address)
        {
            webClient.DownloadDataAsync(address);
        }

        public byte[] DownloadData(Uri address)
        {
            return webClient.DownloadData(address);
        }

        /// <summary>
        /// Handlers are attached to the inner WebClient, so they receive that WebClient as sender,
        /// not this wrapper.
        /// </summary>
        public event DownloadDataCompletedEventHandler DownloadDataCompleted
        {
            add { webClient.DownloadDataCompleted += value; }
            remove { webClient.DownloadDataCompleted -= value; }
        }
    }
}
