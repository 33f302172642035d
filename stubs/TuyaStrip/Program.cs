/*
 * Stand-in for the LED strip, a device that speaks Tuya's local protocol 3.5: it listens on
 * 127.0.0.1:6668 with the local key from device.local.json (first argument, default
 * CodexLed/device.local.json), runs the three-message handshake, answers status queries (0x10)
 * and control messages (0x0D) with the data points it holds and heartbeats (0x09) with 0x09. It
 * keeps power (DP 20), mode (DP 21), scene (DP 51) and the 20 segment colours painted through
 * DP 61, and prints one line per change.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var file = args.Length > 0 ? args[0] : Path.Combine("CodexLed", "device.local.json");
var localKey = Encoding.UTF8.GetBytes(JsonNode.Parse(File.ReadAllText(file))!["local_key"]!.GetValue<string>());
var port = args.Length > 1 ? int.Parse(args[1]) : 6668;
var dps = new JsonObject { ["20"] = false, ["21"] = "white" };
var segments = Enumerable.Repeat("#000000", 20).ToArray();
var gate = new object();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Tira simulada en 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        try { using (client) await Serve(client.GetStream()); }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or CryptographicException or InvalidDataException) { Console.WriteLine("Conexión cerrada: " + ex.Message); }
    });
}

async Task Serve(NetworkStream stream)
{
    var key = localKey;
    uint sequence = 1;
    var hello = await Read(stream, key);
    if (hello.Command != 0x03 || hello.Payload.Length != 16) throw new InvalidDataException("Se esperaba 0x03");
    var remote = RandomNumberGenerator.GetBytes(16);
    await stream.WriteAsync(Frame(sequence++, 0x04, [.. remote, .. HMACSHA256.HashData(key, hello.Payload)], key));
    var finish = await Read(stream, key);
    if (finish.Command != 0x05 || !CryptographicOperations.FixedTimeEquals(finish.Payload, HMACSHA256.HashData(key, remote)))
        throw new CryptographicException("El cliente no conoce la clave local");
    // The session key: the XOR of both nonces encrypted under the local key, the client's first
    // 12 bytes as nonce.
    var session = new byte[16];
    using (var aes = new AesGcm(key, 16))
        aes.Encrypt(hello.Payload.AsSpan(0, 12), hello.Payload.Zip(remote, (a, b) => (byte)(a ^ b)).ToArray(), session, new byte[16]);
    key = session;
    while (true)
    {
        var (command, payload) = await Read(stream, key);
        byte[] reply;
        if (command == 0x09) reply = [];
        else
        {
            if (command == 0x0D) Apply(payload);
            lock (gate) reply = Encoding.UTF8.GetBytes(new JsonObject { ["dps"] = dps.DeepClone() }.ToJsonString());
        }
        await stream.WriteAsync(Frame(sequence++, command, reply, key));
    }
}

void Apply(byte[] payload)
{
    var start = Array.IndexOf(payload, (byte)'{');
    var sent = JsonNode.Parse(payload.AsSpan(start))?["data"]?["dps"]?.AsObject() ?? throw new InvalidDataException("Sin dps");
    lock (gate)
    {
        foreach (var (name, value) in sent)
        {
            dps[name] = value?.DeepClone();
            if (name == "61") Paint(Convert.FromBase64String(value!.GetValue<string>()));
        }
        Console.WriteLine($"power={dps["20"]} mode={dps["21"]} " + (dps["21"]?.GetValue<string>() == "scene"
            ? "scene=" + dps["51"] : string.Join(' ', segments)));
    }
}

// DP 61: version, mode, effect, segment count, action (0 all, 1 listed), hue, saturation and
// value as big-endian 16-bit numbers, then for a list 0x80 | count and the 1-based segments.
void Paint(byte[] value)
{
    if (value.Length < 11) throw new InvalidDataException("DP 61 demasiado corto");
    var colour = Rgb(BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(5)), BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(7)), BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(9)));
    var listed = value[4] == 1 ? value.Skip(12).Take(value[11] & 0x7F).Select(s => s - 1) : Enumerable.Range(0, segments.Length);
    foreach (var index in listed.Where(i => i >= 0 && i < segments.Length)) segments[index] = colour;
}

static string Rgb(int hue, int saturation, int value)
{
    double s = saturation / 1000.0, v = value / 1000.0, c = v * s, h = hue % 360 / 60.0, x = c * (1 - Math.Abs(h % 2 - 1)), m = v - c;
    var (r, g, b) = (int)h switch { 0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x), 3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x) };
    return $"#{(int)Math.Round((r + m) * 255):X2}{(int)Math.Round((g + m) * 255):X2}{(int)Math.Round((b + m) * 255):X2}";
}

// Frame: 0x6699, two reserved bytes, sequence, command, length (nonce + data + tag), the 12-byte
// nonce, AES-GCM data and tag with the header after its prefix as associated data, then 0x9966.
static byte[] Frame(uint sequence, uint command, byte[] payload, byte[] key)
{
    var frame = new byte[18 + 12 + payload.Length + 16 + 4];
    BinaryPrimitives.WriteUInt32BigEndian(frame, 0x6699);
    BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(6), sequence);
    BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(10), command);
    BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(14), (uint)(payload.Length + 28));
    RandomNumberGenerator.Fill(frame.AsSpan(18, 12));
    using (var aes = new AesGcm(key, 16))
        aes.Encrypt(frame.AsSpan(18, 12), payload, frame.AsSpan(30, payload.Length), frame.AsSpan(30 + payload.Length, 16), frame.AsSpan(4, 14));
    BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(frame.Length - 4), 0x9966);
    return frame;
}

static async Task<(uint Command, byte[] Payload)> Read(NetworkStream stream, byte[] key)
{
    var head = new byte[18];
    await stream.ReadExactlyAsync(head);
    if (BinaryPrimitives.ReadUInt32BigEndian(head) != 0x6699) throw new InvalidDataException("Prefijo no válido");
    var length = (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(14));
    if (length is < 28 or > 65536) throw new InvalidDataException("Longitud no válida");
    var rest = new byte[length + 4];
    await stream.ReadExactlyAsync(rest);
    var payload = new byte[length - 28];
    using (var aes = new AesGcm(key, 16))
        aes.Decrypt(rest.AsSpan(0, 12), rest.AsSpan(12, payload.Length), rest.AsSpan(12 + payload.Length, 16), payload, head.AsSpan(4, 14));
    return (BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(10)), payload);
}
