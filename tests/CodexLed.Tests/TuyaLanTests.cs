// TuyaLan against the strip stand-in, and the frame checks of Pack and Unpack.
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace CodexLed.Tests;

public class TuyaLanTests
{
    private static DeviceConfig Device(string? key = null)
    {
        var device = JsonSerializer.Deserialize<DeviceConfig>(File.ReadAllText(Stage.DeviceFile), Paths.Json)!;
        if (key is not null) device.local_key = key;
        return device;
    }

    [Fact]
    public async Task HandshakePaintConfirmedAndRefusedKey()
    {
        var (strip, lines) = Stage.Strip();
        try
        {
            using var timeout = new CancellationTokenSource(15000);
            using (var lan = new TuyaLan(Device()))
            {
                await lan.Paint(240, 1000, [20], timeout.Token);
                Assert.True(lan.Connected);
                Assert.Equal(1, lan.Confirmations);
                // The lambda reads the last entry of lines while holding a lock on lines, so it
                // never reads the list in the middle of an update made under that same lock.
                Stage.Until(() => { lock (lines) return lines[^1].EndsWith("#000000 #0000FF"); }, "La tira no pinta el tramo 20");
                await lan.KeepAlive(timeout.Token);
                Assert.Equal(1, lan.Heartbeats);
            }
            // This second client is built from the same device file, but its local key is replaced
            // with a different 16-character key, so Connect must fail with an IOException and
            // Connected must stay false.
            using var stranger = new TuyaLan(Device("fedcba9876543210"));
            await Assert.ThrowsAnyAsync<IOException>(() => stranger.Connect(timeout.Token));
            Assert.False(stranger.Connected);
        }
        finally { strip.Kill(true); }
    }

    [Fact]
    public void PaintValueLaysOutDp61()
    {
        // The second assertion shows the layout as hex: with the arguments 240, 500, null, 1000
        // and 20, the value is 00010014, then 00, then 00F0 (240), 03E8 (1000) and 01F4 (500),
        // each as a big-endian 16-bit number.
        Assert.Equal("AAEAFAEAAAPoA+iBFA==", TuyaLan.PaintValue(0, 1000, [20], 1000, 20));
        Assert.Equal("00010014" + "00" + "00F0" + "03E8" + "01F4", Convert.ToHexString(Convert.FromBase64String(TuyaLan.PaintValue(240, 500, null, 1000, 20))));
    }

    [Fact]
    public void UnpackRefusesBrokenFrames()
    {
        var key = RandomNumberGenerator.GetBytes(16);
        // The frame is packed with sequence 7, command 0x10, the payload "{}" and a random 16-byte
        // key, so each broken copy below differs from a valid frame in one way only.
        var frame = TuyaLan.Pack(7, 0x10, "{}"u8, key);
        Assert.Equal(((uint)0x10, "{}"), (TuyaLan.Unpack(frame, key).Command, System.Text.Encoding.UTF8.GetString(TuyaLan.Unpack(frame, key).Payload)));
        // Cutting the frame to 49 bytes, zeroing its last byte, or inserting one byte before its
        // last four bytes must each fail as an InvalidDataException.
        Assert.Throws<InvalidDataException>(() => TuyaLan.Unpack(frame[..49], key));
        Assert.Throws<InvalidDataException>(() => TuyaLan.Unpack([.. frame[..^1], 0], key));
        Assert.Throws<InvalidDataException>(() => TuyaLan.Unpack([.. frame[..^4], 0, .. frame[^4..]], key));
        // A wrong key, or one flipped bit at byte 20, passes the frame checks and then fails as a
        // CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => TuyaLan.Unpack(frame, RandomNumberGenerator.GetBytes(16)));
        frame[20] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => TuyaLan.Unpack(frame, key));
    }
}
