/*
 * Describes one image to fetch and builds its getcontent address from the given values. The
 * default completion callback sets the request's success and progress flags from the download
 * outcome and the response headers.
 */
using System;
using System.Web;
using Pelnemex.Data.Helpers.Web;

namespace Pelnemex.Data.Helpers
{
    public class ImageRequest : IImageRequest
    {
        public string Id { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public bool IsLoading { get; set; }

        public bool IsCompleted { get; set; }

        public bool Succeeded { get; set; }

        public byte[] ImageStreamBytes { get; set; }

        public Uri Source { get; private set; }

        public Action<IWebClient, DownloadCompleted> WhenCompleteDo { get; set; }
        public ScaleMode? Scale { get; private set; }

        public string CanvasColor { get; private set; }

        public string ImageType { get; private set; }

        /// <summary>
        /// Passes width and height 0, so no size parameters are added to the address.
        /// </summary>
        public ImageRequest(string imageServerBaseUrl, string server, string imageId) : this(imageServerBaseUrl, server, imageId, 0, 0)
        {
        }

        public ImageRequest(string imageServerBaseUrl, string server, string imageId, int width, int height, ScaleMode? scale = null, string canvasColor = null, string imageType = null)
        {
            Id = imageId;
            Width = width;
            Height = height;
            // These properties must be set before GetUri runs, because it reads Width, Height,
            // Scale, CanvasColor and ImageType from the instance rather than from its parameters.
            Scale = scale;
            CanvasColor = canvasColor;
            ImageType = imageType;
            var uri = GetUri(imageServerBaseUrl, server, imageId, width, height);
            Source = new Uri(uri);
            SetDefaultWhenCompleteAction();
        }

        private string GetUri(string imageServerBaseUrl, string server, string imageId, int width, int height)
        {
            // Only the image id is URL-encoded; the base address and server are inserted as given.
            var uri = string.Format("{0}?command=getcontent&server={1}&value={2}", imageServerBaseUrl, server, HttpUtility.UrlEncode(imageId));
            // Size parameters are added when either dimension is positive, for example width 200
            // and height 0 gives "&width=200&height=0".
            if (width > 0 || height > 0) uri = string.Format("{0}&width={1}&height={2}", uri, Width, Height);
            // The enum name is lowercased, so ScaleMode.Fit gives "&scalemode=fit".
            if (Scale != null) uri += "&scalemode=" + Scale.ToString().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(CanvasColor)) uri += "&canvascolor=" + CanvasColor.ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(ImageType)) uri += "&imageFormat=" + ImageType.ToLowerInvariant();
            return uri;
        }

        private void SetDefaultWhenCompleteAction()
        {
            // Replacing WhenCompleteDo also replaces this flag handling.
            WhenCompleteDo = (sender, args) =>
            {
                var result = args.Result;
                var headers = sender != null ? sender.ResponseHeaders : null;
                var contentType = headers != null ? headers["Content-Type"] : null;
                // A Content-Type starting with text/xml, matched without regard to case, counts as
                // failure even when bytes arrived.
                var isErrorContentType = contentType != null && contentType.StartsWith("text/xml", StringComparison.InvariantCultureIgnoreCase);
                args.ImageRequest.Succeeded = result != null && args.Error == null && !isErrorContentType;
                args.ImageRequest.IsCompleted = true;
                args.ImageRequest.IsLoading = false;
            };
        }
    }
}
