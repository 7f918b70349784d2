/*
 * Declares WwwopacType and XmlType. PelnemexApi writes XmlType member names, such as Unstructured,
 * straight into request strings.
 */
namespace Pelnemex.Data
{
    public enum WwwopacType
    {
        WebApi,
        Cgi
    }

    public enum XmlType
    {
        Undefined,
        Unstructured,
        Structured,
        Grouped,
        Raw,
        Diagnostic
    }
}
