/*
 * The two states reported by PelnemexApi.ConnectionStatus.
 */
namespace Pelnemex.Data
{
    public enum PelnemexConnectionStatus
    {
        Connected,
        Disconnected
    }
}
