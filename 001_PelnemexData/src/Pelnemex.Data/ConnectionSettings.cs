namespace Pelnemex.Data
{
    public enum WwwopacType
    {
        Ashx,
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
