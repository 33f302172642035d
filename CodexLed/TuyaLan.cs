/*
 * Drives an encrypted TCP session with an LED strip on port 6668. Connect runs a three-message
 * handshake that proves both sides know the local key and derives a session key, and every later
 * frame is built by Pack and read back through Receive and Unpack. Write sends a JSON set of DP
 * values and reads frames until one reports the expected DP value, sending one status query if the
 * strip is silent for a second. Connect must complete before any other call, and any failure in
 * Write or KeepAlive disposes the socket so that the next call reconnects.
 */
namespace CodexLed;

using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed partial class TuyaLan : IDisposable
{
    TcpClient? client;
    NetworkStream? stream;
    /// <summary>
    /// Empty until Connect, then holds the local key during the handshake and the derived session
    /// key after it.
    /// </summary>
    byte[] key = [];
    /// <summary>
    /// Stamped into each outgoing frame and incremented after every Send; Connect resets it to 1.
    /// </summary>
    uint sequence = 1;
    readonly DeviceConfig config;
    public bool Connected { get; private set; }
    public long Confirmations { get; private set; }
    public string LastFailure { get; private set; } = "";
    public double LastMilliseconds { get; private set; }
    public long Heartbeats { get; private set; }

    public TuyaLan(DeviceConfig config) => this.config = config;

    /// <summary>
    /// Frame layout: 18-byte header, 12-byte nonce, ciphertext, 16-byte tag and a 4-byte trailer.
    /// For a 10-byte payload the length field is 38 (nonce, ciphertext and tag), and the whole
    /// frame is 60 bytes, which is that length plus 22.
    /// </summary>
    public static byte[] Pack(uint sequence, uint command, ReadOnlySpan<byte> payload, byte[] key,
        byte[]? nonce = null)
    {
        nonce ??= RandomNumberGenerator.GetBytes(12);
        var header = new byte[18];
        BinaryPrimitives.WriteUInt32BigEndian(header, 0x6699);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(6), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(10), command);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(14), (uint)(payload.Length + 28));
        var ciphertext = new byte[payload.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, payload, ciphertext, tag, header.AsSpan(4));
        var frame = new List<byte>(18 + 12 + ciphertext.Length + 16 + 8);
        frame.AddRange(header);
        frame.AddRange(nonce);
        frame.AddRange(ciphertext);
        frame.AddRange(tag);
        frame.AddRange([0, 0, 0x99, 0x66]);
        return [.. frame];
    }

    public static (uint Command, byte[] Payload) Unpack(byte[] frame, byte[] key)
    {
        // The 50-byte minimum is 22 bytes of header and trailer plus the 28 bytes that even an
        // empty payload carries.
        if (frame.Length < 50
            || BinaryPrimitives.ReadUInt32BigEndian(frame) != 0x6699
            || BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(frame.Length - 4)) != 0x9966)
            throw new InvalidDataException("Trama Tuya no válida");
        var length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(14)));
        if (length + 22 != frame.Length || length is > 65536 or < 28)
            throw new InvalidDataException("Longitud de trama no válida");
        var plain = new byte[length - 28];
        using (var aes = new AesGcm(key, 16))
            aes.Decrypt(frame.AsSpan(18, 12), frame.AsSpan(30, plain.Length),
                frame.AsSpan(30 + plain.Length, 16), plain, frame.AsSpan(4, 14));
        return (BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(10)), plain);
    }

    async Task Send(uint command, byte[] payload, CancellationToken ct)
    {
        var stream = this.stream ?? throw new IOException("Sin conexión");
        await stream.WriteAsync(Pack(sequence++, command, payload, key), ct);
    }

    async Task<(uint Command, byte[] Payload)> Receive(CancellationToken ct)
    {
        var stream = this.stream ?? throw new IOException("Sin conexión");
        var head = new byte[18];
        await stream.ReadExactlyAsync(head, ct);
        // The length field tells how much follows the 18-byte header: nonce, ciphertext and tag,
        // plus the 4-byte trailer read below.
        var length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(14)));
        if (length < 28 || length > 65536) throw new InvalidDataException("Longitud de trama no válida");
        var rest = new byte[length + 4];
        await stream.ReadExactlyAsync(rest, ct);
        return Unpack([.. head, .. rest], key);
    }

    public async Task Connect(CancellationToken ct)
    {
        // Closes any earlier session first, so a failed Connect leaves Connected false.
        Dispose();
        // AesGcm here needs a 16-byte key, so the local key must be exactly 16 UTF-8 bytes.
        if (config.version != "3.5" || Encoding.UTF8.GetByteCount(config.local_key) != 16)
            throw new InvalidDataException("Se requiere la clave local y el protocolo 3.5 de la tira");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 5-second limit covers the TCP connect and the whole handshake.
        timeout.CancelAfter(5000);
        var token = timeout.Token;
        client = new TcpClient { NoDelay = true };
        await client.ConnectAsync(config.ip, 6668, token);
        stream = client.GetStream();
        key = Encoding.UTF8.GetBytes(config.local_key);
        sequence = 1;
        var local = RandomNumberGenerator.GetBytes(16);
        await Send(0x03, local, token);
        var hello = await Receive(token);
        while (hello.Command != 4) hello = await Receive(token);
        var reply = hello.Payload;
        // A 52-byte reply carries 4 leading bytes that are dropped, leaving 16 bytes of remote
        // nonce followed by a 32-byte HMAC of our nonce.
        if (reply.Length == 52) reply = reply[4..];
        // The constant-time comparison checks that the strip holds the same local key.
        if (reply.Length < 48 || !CryptographicOperations.FixedTimeEquals(
            HMACSHA256.HashData(key, local), reply.AsSpan(16, 32)))
            throw new CryptographicException("No se ha autenticado la tira");
        var remote = reply[..16];
        await Send(0x05, HMACSHA256.HashData(key, remote), token);
        // The session key is the XOR of the two 16-byte nonces. It is encrypted under the local
        // key with the first 12 local bytes as nonce, and that ciphertext becomes the key for all
        // later frames; the tag is discarded.
        var sessionKey = local.Zip(remote, (a, b) => (byte)(a ^ b)).ToArray();
        var encrypted = new byte[16];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(local.AsSpan(0, 12), sessionKey, encrypted, tag);
        key = encrypted;
        Connected = true;
        await Send(0x10, Encoding.UTF8.GetBytes("{}"), token);
        // Waits until a frame carrying parseable JSON arrives, which shows the new key works in
        // both directions.
        while (!TryJson((await Receive(token)).Payload, out _))
        {
        }
    }

    static bool TryJson(byte[] payload, out JsonElement result)
    {
        result = default;
        // Parsing starts at the first '{', so any bytes before the JSON are ignored. It returns
        // false when there is no brace or the JSON is invalid.
        var index = Array.IndexOf(payload, (byte)'{');
        if (index < 0) return false;
        try
        {
            using var document = JsonDocument.Parse(payload.AsMemory(index));
            // Cloned because the document is disposed when this block ends.
            result = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    static bool Match(JsonElement root, string dp, object expected)
    {
        JsonElement dps;
        // Accepts dps either at the root or nested under data.
        if (!root.TryGetProperty("dps", out dps) &&
            (!root.TryGetProperty("data", out var data) || !data.TryGetProperty("dps", out dps)))
            return false;
        return dps.TryGetProperty(dp, out var value)
            && value.ToString() == Convert.ToString(expected, System.Globalization.CultureInfo.InvariantCulture);
    }

    public async Task<double> Write(Dictionary<string, object> dps, string expectedDp, object expected,
                                    CancellationToken ct)
    {
        var frames = 0;
        var jsonFrames = 0;
        uint lastCommand = 0;
        var lastKeys = "";
        LastFailure = "";
        try
        {
            if (!Connected) await Connect(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(3500);
            var body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                protocol = 5,
                t = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                data = new { dps },
            });
            // The payload is "3.5" in ASCII, 12 zero bytes, then the JSON body starting at offset
            // 15.
            var payload = new byte[15 + body.Length];
            Encoding.ASCII.GetBytes("3.5").CopyTo(payload, 0);
            body.CopyTo(payload, 15);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            await Send(0x0D, payload, timeout.Token);
            var queried = false;
            while (true)
            {
                // The read is started once and always awaited below, even after a query is sent,
                // so two reads never run on the stream at once.
                var pending = Receive(timeout.Token);
                if (!queried)
                {
                    // The remaining time up to one second after sending, e.g. 600 ms if 400 ms
                    // have passed; Math.Max keeps it at least 1 ms once the second is over.
                    var wait = Task.Delay(Math.Max(1, 1000 - (int)watch.ElapsedMilliseconds), timeout.Token);
                    if (await Task.WhenAny(pending, wait) != pending)
                    {
                        // A single "{}" query is sent so the strip reports its state when it has
                        // not answered on its own.
                        await Send(0x10, Encoding.UTF8.GetBytes("{}"), timeout.Token);
                        queried = true;
                    }
                }
                var frame = await pending;
                frames++;
                lastCommand = frame.Command;
                if (!TryJson(frame.Payload, out var root)) continue;
                jsonFrames++;
                if (Match(root, expectedDp, expected))
                {
                    Confirmations++;
                    LastMilliseconds = watch.Elapsed.TotalMilliseconds;
                    return LastMilliseconds;
                }
                // Keeps up to 12 reported DP names, which the failure message uses if the
                // 3.5-second limit runs out.
                if (root.TryGetProperty("data", out var data)) root = data;
                if (root.TryGetProperty("dps", out var reported) &&
                    reported.ValueKind == JsonValueKind.Object)
                    lastKeys = string.Join(',',
                        reported.EnumerateObject().Take(12).Select(p => p.Name));
            }
        }
        catch (OperationCanceledException)
        {
            LastFailure =
                $"DP{expectedDp}: frames={frames}; lastcmd={lastCommand}; json={jsonFrames}; keys={lastKeys}";
            // Disposing forces the next Write to reconnect, since a timed-out read may have left
            // the stream mid-frame.
            Dispose();
            throw;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public async Task KeepAlive(CancellationToken ct)
    {
        if (!Connected) await Connect(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(3500);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { gwId = config.id, devId = config.id });
        try
        {
            await Send(0x09, payload, timeout.Token);
            // Frames are read until one with command 0x09 arrives. As in Write, a failure disposes
            // the socket, since a read may have stopped mid-frame, so the next call reconnects.
            while ((await Receive(timeout.Token)).Command != 0x09)
            {
            }
        }
        catch
        {
            Dispose();
            throw;
        }
        Heartbeats++;
    }

    public Task<double> Paint(int hue, int value, IEnumerable<int> indices, CancellationToken ct,
                              int saturation = 1000, int segments = 20)
    {
        var colour = PaintValue(hue, value, indices, saturation, segments);
        // Confirmed only when DP 61 is reported back with exactly the value that was sent.
        return Write(new() { ["20"] = true, ["21"] = "colour", ["61"] = colour }, "61", colour, ct);
    }

    public Task<double> Scene(int mode, int hue, int brightness, int speed, CancellationToken ct)
    {
        // A 12-byte value in Base64. Hue takes two bytes with the high byte first, so hue 300
        // becomes 0x01, 0x2C, and speed is written twice.
        var scene = Convert.ToBase64String([
            0x01, 0xC8, (byte)mode, (byte)speed, (byte)speed, 0, 0, 0,
            (byte)brightness, (byte)(hue >> 8), (byte)hue, 100]);
        return Write(new() { ["20"] = true, ["21"] = "scene", ["51"] = scene }, "51", scene, ct);
    }

    public void Dispose()
    {
        // Clearing the stream makes Send and Receive throw until Connect runs again.
        Connected = false;
        stream?.Dispose();
        client?.Dispose();
        stream = null;
        client = null;
    }
}
