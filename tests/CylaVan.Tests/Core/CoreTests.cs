/*
 * Tests for the capture gate, the observation wire protocol, the epoch-numbered capture session
 * and newline-terminated pipe frames. Each test calls the static helpers or a fresh session
 * directly. Each test asserts the one accepted form and then the refusal for each altered input.
 * The only state the tests share is the all-true Allowed context.
 */
using CylaVan.Core;

namespace CylaVan.Tests.Core;

public sealed class CoreTests
{
    /// <summary>
    /// Every flag is true, so the denied array below can switch off exactly one flag per case and
    /// show that each flag is required on its own.
    /// </summary>
    private static readonly CaptureContext Allowed = new(true, true, true, true, true, true);

    [Fact]
    public void LabGateLetsOnlyTheSaveButtonsFocusAndInvokeThroughInAnAllowedContext()
    {
        // The save control's invoke event comes back as a fixed observation rather than the raw
        // automation id, so the gate maps its inputs as well as filtering them.
        Assert.Equal(new LabObservation("ralbevia.lab", "order.save", "button", "ui.invoke_observed"),
            LabGate.Minimize(Allowed, false, false, "Lab.Save", "button", "ui.invoke_observed"));
        Assert.NotNull(LabGate.Minimize(Allowed, false, false, "Lab.Save", "button", "ui.focus_observed"));

        // Setting either boolean argument to true gives null, and so does any other automation id,
        // control type or event name.
        Assert.Null(LabGate.Minimize(Allowed, true, false, "Lab.Save", "button", "ui.focus_observed"));
        Assert.Null(LabGate.Minimize(Allowed, false, true, "Lab.Save", "button", "ui.focus_observed"));
        Assert.Null(LabGate.Minimize(Allowed, false, false, "Lab.Cancel", "button", "ui.focus_observed"));
        Assert.Null(LabGate.Minimize(Allowed, false, false, "Lab.Save", "edit", "ui.focus_observed"));
        Assert.Null(LabGate.Minimize(Allowed, false, false, "Lab.Save", "button", "ui.text_changed"));
        CaptureContext[] denied = [Allowed with { StandardUser = false }, Allowed with { SameSession = false }, Allowed with { LocalSession = false },
            Allowed with { DefaultDesktop = false }, Allowed with { ApprovedProcess = false }, Allowed with { Foreground = false }];
        Assert.All(denied, c => Assert.Null(LabGate.Minimize(c, false, false, "Lab.Save", "button", "ui.invoke_observed")));
    }

    [Fact]
    public void ObservationFramesRoundTripAndMalformedFramesAreRefused()
    {
        // A non-zero offset checks that the frame carries UTC ticks and that parsing returns the
        // universal-time value, not the original offset.
        var at = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.FromHours(2));
        var frame = LabProtocol.FormatObservation(LabSignal.Invoke, at, 1234);
        Assert.Equal($"invoke|{at.UtcTicks}|1234", frame);
        Assert.True(LabProtocol.TryParseObservation(frame, out var parsed));
        Assert.Equal(new CapturedSignal(LabSignal.Invoke, at.ToUniversalTime(), 1234), parsed);
        Assert.True(LabProtocol.TryParse("out_of_scope", out var signal) && signal == LabSignal.OutOfScope);

        // Formatting throws for a heartbeat signal and for a negative count, while parsing reports
        // the same kinds of input by returning false.
        Assert.Throws<ArgumentException>(() => LabProtocol.FormatObservation(LabSignal.Heartbeat, at, 1));
        Assert.Throws<ArgumentException>(() => LabProtocol.FormatObservation(LabSignal.Focus, at, -1));
        // Refused frames are a heartbeat kind, a missing field, a leading plus sign, a negative
        // count, an oversized count, ticks at long.MaxValue, a capitalised kind and an extra
        // field.
        string[] malformed = ["heartbeat|1|1", "focus|1", "focus|+1|1", "focus|1|-1", "focus|1|9007199254740992", $"focus|{long.MaxValue}|1", "Focus|1|1", "focus|1|1|1"];
        Assert.All(malformed, m => Assert.False(LabProtocol.TryParseObservation(m, out _), m));
        Assert.False(LabProtocol.TryParse("FOCUS", out _));
    }

    [Fact]
    public void CaptureSessionAcceptsOnlyTheCurrentEpochWhileRunning()
    {
        var session = new CaptureSession();
        // A fresh session accepts no epoch, not even zero, until Start is called.
        Assert.False(session.Accepts(0));
        long first = session.Start();
        Assert.True(session.Accepts(first));
        // Pause withdraws acceptance of the current epoch without issuing a new one.
        session.Pause();
        Assert.False(session.Accepts(first));
        long second = session.Start();
        Assert.True(second > first && session.Accepts(second) && !session.Accepts(first));
        // Start while already running still issues a new epoch and retires the previous one, so
        // only the latest Start is accepted.
        Assert.NotEqual(second, session.Start());
        Assert.False(session.Accepts(second));
    }

    [Fact]
    public async Task PipeFramesWriteAndReadOverAStream()
    {
        // Two frames are written back to back into one stream and read in order, and a third read
        // at the end of the stream returns null instead of throwing.
        using var stream = new MemoryStream();
        await PipeFrames.Write(stream, "heartbeat", default);
        // 128 characters is accepted here, while 129 is refused both on write and on read.
        await PipeFrames.Write(stream, new string('x', 128), default);
        stream.Position = 0;
        Assert.Equal("heartbeat", await PipeFrames.Read(stream, default));
        Assert.Equal(new string('x', 128), await PipeFrames.Read(stream, default));
        Assert.Null(await PipeFrames.Read(stream, default));

        await Assert.ThrowsAsync<InvalidDataException>(() => PipeFrames.Write(new MemoryStream(), new string('x', 129), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeFrames.Write(new MemoryStream(), "a\tb", default));
        // The bad inputs are 129 bytes followed by a newline (10), a tab (9) inside a line, and
        // bytes with no terminating newline.
        byte[][] bad = [[.. Enumerable.Repeat((byte)'x', 129), 10], [(byte)'a', 9, 10], [(byte)'a', (byte)'b']];
        foreach (var b in bad)
            await Assert.ThrowsAsync<InvalidDataException>(() => PipeFrames.Read(new MemoryStream(b), default));
    }
}
