/*
 * Turns the capture child's pipe frames into UI updates. After SessionPipe.Accept checks the
 * child's process id and nonce, frames are read until the stream ends. Each frame is dropped if
 * its epoch is no longer current. Observations are recorded before they are previewed.
 */
using System.Diagnostics;
using System.IO;
using CylaVan.Core;

namespace CylaVan.UI;

internal sealed partial class CollectorWindow
{
    /// <summary>
    /// Any unknown frame, read failure or cancellation ends in the single catch, which pauses only
    /// a still-current session.
    /// </summary>
    private async Task ReadCapture(Process child, SessionPipe pipe, long epoch,
        CancellationToken token)
    {
        try
        {
            var stream = await pipe.Accept(child, token);
            while (true)
            {
                var message = await PipeFrames.Read(stream, token);
                // A null frame means the child closed the stream. The epoch check keeps a stale
                // reader from stopping a newer session.
                if (message is null)
                {
                    if (sessionState.Accepts(epoch)) Stop("PAUZIRANO — UIA host je završio");
                    return;
                }
                // Frames from a superseded session are dropped without updating the UI.
                if (!sessionState.Accepts(epoch)) return;
                // Stores raw Stopwatch ticks; nothing here converts them to time.
                if (message == "heartbeat") lastHeartbeat = Stopwatch.GetTimestamp();
                else if (message == "out_of_scope")
                    status.Text = "IZVAN OPSEGA — događaj nije zabilježen; prati se samo gumb RALBEVIA Lab u prvom planu";
                else if (LabProtocol.TryParseObservation(message, out var observation))
                {
                    // Any signal other than Focus is labelled as an invoke.
                    var eventType = observation.Signal == LabSignal.Focus ? "ui.focus_observed" : "ui.invoke_observed";
                    // The queue records first, so the preview never shows an observation the
                    // profile did not keep. Without a profile the preview is all there is.
                    recording?.Record(eventType, observation.OccurredAt, observation.MonotonicMs);
                    preview.Items.Insert(0, $"{observation.OccurredAt.ToLocalTime():HH:mm:ss} • {eventType} • ralbevia.lab/order.save");
                    status.Text = "PRIKUPLJANJE — samo metapodaci gumba, bez vrijednosti polja";
                }
                else throw new InvalidDataException("Invalid capture message");
            }
        }
        catch { if (sessionState.Accepts(epoch)) Stop("PAUZIRANO — UIA host ili red nisu dostupni"); }
    }
}
