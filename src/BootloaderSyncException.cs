/*
 * Exception thrown when the bootloader never answers the sync handshake.
 */
namespace MelraBex.WebView2;

internal sealed class BootloaderSyncException : Exception
{
    public BootloaderSyncException(string message) : base(message)
    {
    }
}
