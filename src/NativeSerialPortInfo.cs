/*
 * Immutable value record holding one serial port's name, display label, vendor and product IDs,
 * preference flag and index.
 */
namespace MelraBex.WebView2;

public sealed record NativeSerialPortInfo(
    string PortName,
    string DisplayName,
    string VendorId,
    string ProductId,
    bool Preferred,
    int Index);
