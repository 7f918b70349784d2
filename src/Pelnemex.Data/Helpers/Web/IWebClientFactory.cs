/*
 * Makes a new IWebClient for each download.
 */
namespace Pelnemex.Data.Helpers.Web
{
    public interface IWebClientFactory
    {
        IWebClient Create();
    }
}
