/*
 * Decides whether one UI automation event may be kept, and reduces it to a fixed record. Minimize
 * returns null when capture is paused, when the field is a password, or when any of the six
 * context flags checked by Allows is false.
 */
namespace CylaVan.Core;

public sealed record LabObservation(string ApplicationId, string ElementId, string ControlType, string EventType);

public sealed record CaptureContext(
    bool StandardUser,
    bool SameSession,
    bool LocalSession,
    bool DefaultDesktop,
    bool ApprovedProcess,
    bool Foreground);

public static class LabGate
{
    public static bool Allows(CaptureContext c) => c.StandardUser && c.SameSession && c.LocalSession && c.DefaultDesktop && c.ApprovedProcess && c.Foreground;

    public static LabObservation? Minimize(CaptureContext context, bool paused, bool isPassword, string automationId, string controlType, string eventType)
    {
        if (paused || isPassword || !Allows(context)) return null;
        // The record uses fixed identifiers, and only eventType is copied from the input.
        return automationId == "Lab.Save" && controlType == "button" && eventType is "ui.focus_observed" or "ui.invoke_observed"
            ? new LabObservation("ralbevia.lab", "order.save", "button", eventType)
            : null;
    }
}
