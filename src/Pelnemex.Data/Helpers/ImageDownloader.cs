/*
 * Downloads images on the calling thread's schedule: Parallel.ForEach blocks until every request
 * is done, then the completion action runs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelnemex.Data.Helpers.Web;

namespace Pelnemex.Data.Helpers
{
    public class ImageDownloader : BaseImageDownloader
    {
        public ImageDownloader()
        {
        }

        public ImageDownloader(IWebClientFactory webClientFactory) : base(webClientFactory)
        {
        }

        public override void GetImage(IEnumerable<IImageRequest> imageRequests, System.Action completedAction)
        {
            Parallel.ForEach(imageRequests, imageRequest =>
            {
                // Each client is disposed when its download ends.
                using (var client = PrepareDownloadImage(imageRequest, imageRequest.Source))
                {
                    var args = new DownloadDataEventArgs();
                    args.ImageRequest = imageRequest;
                    try
                    {
                        // The bytes are stored both in the event args and on the request itself.
                        args.Result = imageRequest.ImageStreamBytes = client.DownloadData(imageRequest.Source);
                    }
                    catch (System.Exception ex)
                    {
                        // A failed download is recorded in the args instead of propagating, so the
                        // other parallel downloads and the completion report still go ahead.
                        args.Error = ex;
                    }
                    // Completion is reported here directly, after the blocking DownloadData call
                    // returns.
                    OnDownloadComplete(client, args);
                }
            });
            if (completedAction != null)
            {
                completedAction();
            }
        }
    }
}
