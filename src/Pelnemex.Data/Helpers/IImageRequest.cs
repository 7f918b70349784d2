/*
 * Adds scale mode, canvas color and image format to a basic image request.
 */
namespace Pelnemex.Data.Helpers
{
    public interface IImageRequest : IImageSimpleRequest
    {
        ScaleMode? Scale { get; }

        string CanvasColor { get; }
        
        string ImageType { get;  }
    }
}
