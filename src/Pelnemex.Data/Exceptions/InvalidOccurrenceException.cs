/*
 * Carries the field name and occurrence number that were rejected, in both the message and its
 * properties.
 */
namespace Pelnemex.Data.Exceptions
{
    public class InvalidOccurrenceException : PelnemexDataException
    {
        public InvalidOccurrenceException(string fieldName, int occ)
            : base("occurrence [" + occ + "] is invalid for field '" + fieldName + "'")
        {
            FieldName = fieldName;
            Occ = occ;
        }

        public string FieldName { get; private set; }
        public int Occ { get; private set; }
    }
}
