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

        public AsyncImageDownloader(IWebClientFactory webClient) : base(webClient)
        {
        }

        public override void GetImage(IEnumerable<IImageRequest> imageRequests, System.Action completedAction)
        {
            Task.Factory.StartNew(() =>
                Parallel.ForEach(imageRequests, imageRequest =>
                    PrepareDownloadImage(imageRequest, imageRequest.Source).DownloadDataAsync(imageRequest.Source)
                )).ContinueWith(task =>
                {
                    if (completedAction != null) completedAction();
                });
        }
    }
}
