using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using CylaVan.Core;
using Microsoft.Win32.SafeHandles;

namespace CylaVan.UI;

/// <summary>
/// The UI's end of one child's pipe. The name and nonce are fresh per session; only the process
/// the UI started may join, and it must first send the nonce it got on stdin.
/// </summary>
internal sealed class SessionPipe : IDisposable
{
    private readonly NamedPipeServerStream server;
    public string Name { get; } = "CylaVan." + Guid.NewGuid().ToString("N");
    public string Nonce { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public SessionPipe() =>
        server = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    public async Task<Stream> Accept(Process child, CancellationToken token)
    {
        using (var waiting = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // The upload path has no watchdog, so a child that exits before connecting must end
            // the wait here instead of leaving it pending forever.
            var connected = server.WaitForConnectionAsync(waiting.Token);
            await Task.WhenAny(connected, child.WaitForExitAsync(waiting.Token));
            if (!connected.IsCompleted) throw new InvalidDataException("session_pipe_child_exited");
            waiting.Cancel();
            await connected;
        }
        if (!GetNamedPipeClientProcessId(server.SafePipeHandle, out uint clientId) || clientId != child.Id)
            throw new InvalidDataException("session_pipe_client");
        var nonce = await PipeFrames.Read(server, token);
        if (nonce is null || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(nonce), Encoding.ASCII.GetBytes(Nonce)))
            throw new InvalidDataException("session_pipe_nonce");
        return server;
    }

    public void Dispose() => server.Dispose();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
}
