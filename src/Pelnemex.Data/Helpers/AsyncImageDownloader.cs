/*
 * Starts image downloads without blocking the caller and runs a callback once every download has
 * reported completion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelnemex.Data.Helpers.Web;

namespace Pelnemex.Data.Helpers
{
    public class AsyncImageDownloader : BaseImageDownloader
    {
        public AsyncImageDownloader()
        {
        }

        public AsyncImageDownloader(IWebClientFactory webClientFactory) : base(webClientFactory)
        {
        }

        public override void GetImage(IEnumerable<IImageRequest> imageRequests, System.Action completedAction)
        {
            var downloads = new List<Task>();
            // Parallel.ForEach runs on a background task, so GetImage returns at once. The
            // downloads list is shared across the parallel bodies, which is why each add holds its
            // lock.
            Task.Factory.StartNew(() =>
                Parallel.ForEach(imageRequests, imageRequest =>
                {
                    var webClient = PrepareDownloadImage(imageRequest, imageRequest.Source);
                    var downloaded = new TaskCompletionSource<bool>();
                    // This handler is added after the one from PrepareDownloadImage, and multicast
                    // handlers run in order, so each request's callbacks finish before its task is
                    // marked done. Errors and cancellations also complete the task.
                    webClient.DownloadDataCompleted += (o, e) => downloaded.TrySetResult(true);
                    webClient.DownloadDataAsync(imageRequest.Source);
                    lock (downloads) downloads.Add(downloaded.Task);
                })).ContinueWith(task => Task.WhenAll(downloads)).Unwrap().ContinueWith(task =>
                {
                    if (completedAction != null) completedAction();
                });
        }
    }
}
