using System.Management;
using System.Text.RegularExpressions;

namespace MelraBex.WebView2;

public sealed partial class NativeSerialService
{
    /// <summary>
    /// Maps "COMn" to the device's WMI name followed by its PNPDeviceID, which carries VID_xxxx and
    /// PID_xxxx. Where WMI is missing, as under Mono, the map is empty and ports keep plain names.
    /// </summary>
    private static Dictionary<string, string> ReadFriendlyNames()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (var device in searcher.Get().OfType<ManagementObject>())
            {
                var name = device["Name"]?.ToString() ?? "";
                var match = Regex.Match(name, @"\((COM\d+)\)");
                if (match.Success) names[match.Groups[1].Value] = $"{name} {device["PNPDeviceID"]}";
            }
            return names;
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }
}
