/*
 * Connection settings for the strip, read from device.local.json with property names matched
 * case-insensitively.
 */
using System.Text.Json;

namespace CodexLed;

public sealed class DeviceConfig
{
    public string ip { get; set; } = "";
    public string id { get; set; } = "";
    public string local_key { get; set; } = "";
    public string version { get; set; } = "3.5";
}
