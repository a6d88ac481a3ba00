using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using CylaVan.Core;

namespace CylaVan;

/// <summary>The child's end of the UI's session pipe; shared by the capture host and the uploader.</summary>
internal static class ChildSession
{
    /// <summary>
    /// Reads the nonce the UI wrote to stdin, checks the UI is still the process it was started
    /// by (pid plus UTC start ticks), joins its pipe and sends the nonce as the first frame.
    /// <paramref name="lifetime"/> is cancelled once the UI exits.
    /// </summary>
    internal static async Task<(Stream Pipe, Process Ui)> Join(string uiPid, string uiStartUtcTicks,
        string pipeName, CancellationTokenSource lifetime)
    {
        // Exactly one line, then end of input: the UI closes stdin right after the nonce.
        var nonce = Console.In.ReadLine();
        if (nonce is null || Console.In.Read() != -1) throw new InvalidDataException("session_nonce");
        var ui = Process.GetProcessById(int.Parse(uiPid, NumberStyles.None, CultureInfo.InvariantCulture));
        NamedPipeClientStream? pipe = null;
        try
        {
            ui.EnableRaisingEvents = true;
            ui.Exited += (_, _) => lifetime.Cancel();
            // A reused pid carries another start time, so the old UI counts as gone.
            if (ui.StartTime.ToUniversalTime().Ticks != long.Parse(uiStartUtcTicks, NumberStyles.None, CultureInfo.InvariantCulture))
                throw new InvalidDataException("session_parent");
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000, lifetime.Token);
            await PipeFrames.Write(pipe, nonce, lifetime.Token);
            return (pipe, ui);
        }
        // Disposing the UI's handle also stops its exit watch, so no late Cancel reaches a
        // disposed token source.
        catch { pipe?.Dispose(); ui.Dispose(); throw; }
    }
}
