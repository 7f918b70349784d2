/*
 * Raised with a constant message when a field name is null or empty.
 */
namespace Pelnemex.Data.Exceptions
{
    public class FieldNameNullOrEmptyException : PelnemexDataException
    {
        public FieldNameNullOrEmptyException()
            : base("fieldName is null or empty")
        {
        }
    }
}
