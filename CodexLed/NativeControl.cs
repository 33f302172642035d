/*
 * Runs a one-line request and reply channel over a named pipe that is separate for each Windows
 * user. The constructor starts a background loop that reads one line from a client, passes the
 * trimmed text to the supplied callback and writes the callback's result back as the reply. Send
 * is the client side of the same exchange, and disposing stops the loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace CodexLed;

public sealed class NativeControl : IDisposable
{
    private static string Name => "CodexLed.Native." + Environment.UserName;
    private readonly CancellationTokenSource cancel = new();
    private readonly Func<string, string> execute;
    public NativeControl(Func<string, string> execute) { this.execute = execute; _ = Task.Run(Listen); }

    private async Task Listen()
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                // A new server instance is created for each connection and limited to one, so each
                // request is answered and closed before the next client is accepted.
                using var server = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancel.Token);
                using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, true);
                using var writer = new StreamWriter(server, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                var command = await reader.ReadLineAsync(cancel.Token) ?? "";
                // If the callback throws, the handler below logs the error and the loop keeps
                // serving; the pipe then closes without a reply line, so Send returns an empty
                // string.
                writer.WriteLine(execute(command.Trim()));
            } catch (OperationCanceledException) { return; } catch (Exception ex) { Paths.Log("Native pipe", ex); }
        }
    }

    public static string Send(string command)
    {
        using var client = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Throws TimeoutException when no server accepts within 1.5 seconds.
        client.Connect(1500);
        using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
        using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, true);
        writer.WriteLine(command);
        return reader.ReadLine() ?? "";
    }

    public void Dispose() { cancel.Cancel(); cancel.Dispose(); }
}
