namespace Pelnemex.Data.Annotations
{
}
