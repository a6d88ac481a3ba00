/*
 * Defines the line-based wire format for lab signals, and a gate that decides whether a capture is
 * still current. FormatObservation builds a kind|UTC ticks|monotonic ms string, and
 * TryParseObservation reverses it with the same range checks. PipeFrames carries each string as
 * one printable-ASCII line ending in a newline. CaptureSession hands out epoch numbers, so a
 * signal tagged before the latest Start or Pause is refused.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace CylaVan.Core;

public enum LabSignal
{
    Heartbeat,
    OutOfScope,
    Focus,
    Invoke
}

public sealed record CapturedSignal(LabSignal Signal, DateTimeOffset OccurredAt, long MonotonicMs);

public static class LabProtocol
{
    public const int MaxMessageLength = 32;
    public static string FormatObservation(LabSignal signal, DateTimeOffset occurredAt, long monotonicMs)
    {
        // TryParseObservation checks the same upper bound, so any string formatted here parses
        // back.
        if (signal is not (LabSignal.Focus or LabSignal.Invoke) || monotonicMs < 0 || monotonicMs > 9007199254740991)
            throw new ArgumentException("Invalid observation metadata");
        // For example, Focus at 638000000000000000 ticks and 1500 ms gives
        // "focus|638000000000000000|1500".
        return FormattableString.Invariant($"{(signal == LabSignal.Focus ? "focus" : "invoke")}|{occurredAt.UtcTicks}|{monotonicMs}");
    }

    public static bool TryParseObservation(string frame, out CapturedSignal observation)
    {
        observation = null!;
        // Frames from PipeFrames are ASCII, so the character count equals the byte count.
        if (frame.Length > PipeFrames.MaximumBytes) return false;
        string[] parts = frame.Split('|');
        // TryParse also accepts heartbeat and out_of_scope, so the kind is checked again.
        if (parts.Length != 3 || !TryParse(parts[0], out LabSignal signal) || signal is not (LabSignal.Focus or LabSignal.Invoke)) return false;
        // NumberStyles.None rejects signs, whitespace and separators, and the range check keeps
        // the DateTimeOffset constructor from throwing.
        if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks)
            || ticks < DateTimeOffset.MinValue.Ticks || ticks > DateTimeOffset.MaxValue.Ticks) return false;
        if (!long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out long monotonicMs)
            || monotonicMs < 0 || monotonicMs > 9007199254740991) return false;
        observation = new CapturedSignal(signal, new DateTimeOffset(ticks, TimeSpan.Zero), monotonicMs);
        return true;
    }

    public static bool TryParse(string message, out LabSignal signal)
    {
        // The out value must be set even when the message matches no case.
        signal = LabSignal.Heartbeat;
        switch (message)
        {
            case "heartbeat":
                signal = LabSignal.Heartbeat;
                return true;
            case "out_of_scope":
                signal = LabSignal.OutOfScope;
                return true;
            case "focus":
                signal = LabSignal.Focus;
                return true;
            case "invoke":
                signal = LabSignal.Invoke;
                return true;
            default:
                return false;
        }
    }
}

public sealed class CaptureSession
{
    /// <summary>
    /// Accepts stays false until the first Start.
    /// </summary>
    public bool IsPaused { get; private set; } = true;
    private long epoch;

    public long Start()
    {
        IsPaused = false;
        return ++epoch;
    }

    public void Pause()
    {
        IsPaused = true;
        // Bumping the epoch here voids old tokens: if Start returns 1, Pause moves the epoch to 2,
        // and the next Start returns 3, so token 1 is refused.
        ++epoch;
    }

    public bool Accepts(long candidate) => !IsPaused && candidate == epoch;
}

public static class PipeFrames
{
    public const int MaximumBytes = 128;

    public static async Task<string?> Read(Stream stream, CancellationToken cancellationToken)
    {
        var bytes = new List<byte>(MaximumBytes);
        var next = new byte[1];
        // Reading one byte at a time consumes nothing past the newline.
        while (await stream.ReadAsync(next, cancellationToken) != 0)
        {
            byte value = next[0];
            if (value == 10) return System.Text.Encoding.ASCII.GetString([.. bytes]);
            // At most 128 bytes are allowed before the newline; a 129th byte throws.
            if (value is < 32 or > 126 || bytes.Count >= MaximumBytes) throw new InvalidDataException("Invalid IPC frame");
            bytes.Add(value);
        }
        // End of stream between frames gives null, while end of stream mid-frame throws.
        return bytes.Count == 0 ? null : throw new InvalidDataException("Truncated IPC frame");
    }

    public static async Task Write(Stream stream, string message, CancellationToken cancellationToken)
    {
        // This applies the same rules as Read, so every written frame can be read back.
        if (message.Length > MaximumBytes || message.Any(c => c is < (char)32 or > (char)126)) throw new InvalidDataException("Invalid IPC frame");
        await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(message + "\n"), cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }
}
