/*
 * Contract for both image downloaders, with hooks that run before and after each request.
 */
using System;
using System.Collections.Generic;

namespace Pelnemex.Data.Helpers
{
    public interface IImageDownloader
    {
        void GetImage(IImageRequest imageRequest);
        void GetImage(IEnumerable<IImageRequest> imageRequest, Action completedAction);
        
        Action<IImageRequest> BeforeDownload { get; set; }
        Action<IImageRequest> AfterDownload { get; set; }
    }
}
