/*
 * Reports an unusable XML response, keeping the request URL and the document received.
 */
using System.Xml;

namespace Pelnemex.Data.Exceptions
{
    public class InvalidPelnemexXmlException : PelnemexDataException
    {
        public InvalidPelnemexXmlException(string url, XmlDocument xmlDocument)
            : base("Invalid Pelnemex XML returned, url = " + url)
        {
            Url = url;
            XmlDocument = xmlDocument;
        }

        public string Url { get; private set; }
        public XmlDocument XmlDocument { get; private set; }
    }
}
