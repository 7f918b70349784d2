/*
 * Raised with a constant message when a search statement is null or empty.
 */
namespace Pelnemex.Data.Exceptions
{
    public class SearchStatementIsNullOrEmptyException : PelnemexDataException
    {
        public SearchStatementIsNullOrEmptyException()
            : base("search statement is null or empty")
        {
        }
    }
}
