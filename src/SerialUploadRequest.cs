/*
 * Immutable value record bundling the target port, hex payload, baud rate and board label and
 * profile for one upload.
 */
namespace MelraBex.WebView2;

public sealed record SerialUploadRequest(
    string PortName,
    string Hex,
    int BaudRate,
    string BoardLabel,
    string BoardProfileId);
