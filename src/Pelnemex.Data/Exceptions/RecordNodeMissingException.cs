/*
 * Raised with a constant message when PelnemexXML has no record node.
 */
namespace Pelnemex.Data.Exceptions
{
    public class RecordNodeMissingException : PelnemexDataException
    {
        public RecordNodeMissingException()
            : base("record node is missing in PelnemexXML")
        {
        }
    }
}
