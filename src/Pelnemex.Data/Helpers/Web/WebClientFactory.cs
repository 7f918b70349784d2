/*
 * Returns a new WebClientWrapper around a new WebClient on every call.
 */
using System.Net;

namespace Pelnemex.Data.Helpers.Web
{
    public class WebClientFactory : IWebClientFactory
    {
        public IWebClient Create()
        {
            return new WebClientWrapper(new WebClient());
        }
    }
}
