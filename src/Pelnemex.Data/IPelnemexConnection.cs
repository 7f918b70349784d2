/*
 * Connection operations that return the server's XmlDocument: session calls, writes, updates and
 * deletes of records, pointer files and PelnemexXml, raw command requests, and asynchronous byte
 * and string fetches.
 */
using System.Threading.Tasks;
using System.Xml;

namespace Pelnemex.Data
{
    public interface IPelnemexConnection
    {
        XmlDocument Login(string userName, string password, string domain);
        XmlDocument Logout();
        XmlDocument Write(PelnemexRecord pelnemexRecord);
        XmlDocument Update(PelnemexRecord pelnemexRecord);
        XmlDocument Delete(PelnemexRecord pelnemexRecord);
        XmlDocument Delete(PelnemexPointerFile pointerFile);
        XmlDocument Write(PelnemexXml pelnemexXml);
        XmlDocument SendRequest(string commands);
        Task<byte[]> GetBytes(string commands);
        Task<string> GetString(string commands);
    }
}
