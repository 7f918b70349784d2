/*
 * Shared download setup for both image downloaders. PrepareDownloadImage makes a client from the
 * factory, wires its completion event into OnDownloadComplete and marks the request as loading.
 * Subclasses decide how downloads run. Completion runs AfterDownload, then the request's
 * WhenCompleteDo with a DownloadCompleted snapshot.
 */
using System;
using System.Collections.Generic;
using Pelnemex.Data.Helpers.Web;

namespace Pelnemex.Data.Helpers
{
    public abstract class BaseImageDownloader : IImageDownloader
    {
        /// <summary>
        /// The default constructor uses WebClientFactory; any other factory can be injected.
        /// </summary>
        protected readonly IWebClientFactory webClientFactory;

        public Action<IImageRequest> BeforeDownload { get; set; }

        public Action<IImageRequest> AfterDownload { get; set; }

        public BaseImageDownloader() : this(new WebClientFactory())
        {
        }

        public BaseImageDownloader(IWebClientFactory webClientFactory)
        {
            this.webClientFactory = webClientFactory;
        }

        public void GetImage(IImageRequest imageRequest)
        {
            // A single request runs through the batch path with no completion callback.
            GetImage(new[] { imageRequest }, null);
        }

        public abstract void GetImage(IEnumerable<IImageRequest> imageRequest, Action completedAction);

        protected IWebClient PrepareDownloadImage(IImageRequest imageRequest, Uri uri)
        {
            var webClient = webClientFactory.Create();
            // A null proxy means WebClient sends requests without a proxy.
            webClient.Proxy = null;
            webClient.CachePolicy = new System.Net.Cache.RequestCachePolicy();
            // The handler passes the captured wrapper rather than o, because the wrapper forwards
            // subscriptions to the inner WebClient, which would arrive as o.
            webClient.DownloadDataCompleted += (o, e) =>
            {
                OnDownloadComplete(webClient, CreateDownloadDataEventArgs(imageRequest, e));
            };
            if (BeforeDownload != null) BeforeDownload(imageRequest);
            imageRequest.IsLoading = true;
            return webClient;
        }

        private DownloadDataEventArgs CreateDownloadDataEventArgs(IImageRequest imageRequest, System.Net.DownloadDataCompletedEventArgs e)
        {
            // Result is read only when there is no error and no cancellation, because
            // AsyncCompletedEventArgs.Result throws in those cases; otherwise null is passed on.
            byte[] result = null;
            Exception error = null;
            if (e != null)
            {
                error = e.Error;
                if (error == null && !e.Cancelled)
                {
                    result = e.Result;
                }
            }
            return new DownloadDataEventArgs(result, error, imageRequest);
        }

        protected void OnDownloadComplete(object sender, DownloadDataEventArgs e)
        {
            if (AfterDownload != null) AfterDownload(e.ImageRequest);
            // The as-cast yields null for a sender that is not an IWebClient, and WhenCompleteDo
            // then receives null.
            var webClient = sender as IWebClient;
            if (e.ImageRequest.WhenCompleteDo != null)
            {
                e.ImageRequest.WhenCompleteDo.Invoke(webClient, new DownloadCompleted(e.Result, e.Error, e.ImageRequest));
            }
        }
    }
}
