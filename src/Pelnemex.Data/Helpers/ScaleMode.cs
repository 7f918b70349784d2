/*
 * Its member names are lowercased into the scalemode parameter of image addresses.
 */
namespace Pelnemex.Data.Helpers
{
    public enum ScaleMode
    {
        Default,
        Fill,
        Fit
    }
}
