/*
 * Checks which selected control DELETE members remain when some originals are reported absent,
 * using synthetic data from PackagePhaseControlChecks.Run. Absent sets of zero, one and all
 * selected files must leave the exact ordered suffix of owned candidate rows. Duplicate entries,
 * any single-field tuple change, deferred rows and completed archives must be rejected with
 * InvalidDataException. On non-Windows hosts both residual DELETE entry points must refuse the
 * platform before reading their null inputs.
 */
using CylaVan.Installer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

internal static class ResidualControlHandoffChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        PackagePhaseControlChecks.Run((bytes, observation) =>
        {
            var doc = JsonSerializer.Deserialize<ControlRemovalIntents>(bytes)!;
            var selected = NativeRecoveredControlHandoff.SelectedCore(doc);
            // Absent sets are prefixes of the selected order, so the expected remainder is the
            // matching suffix, e.g. count 1 expects selected[1..].
            foreach (var count in new[] { 0, 1, selected.Length })
            {
                var absent = selected.Take(count).Select(r => r.File).ToArray();
                var remaining = NativeRecoveredControlHandoff.ResidualSelectedCore(doc, absent);
                // SequenceEqual compares order as well as membership.
                Guard(remaining.Select(r => r.File).SequenceEqual(selected.Skip(count).Select(r => r.File)), "synthetic exact remaining selected tuple set at absence count " + count);
                // Remaining rows must be the document's own candidate objects, compared by
                // reference, and none may be deferred.
                Guard(remaining.All(r => doc.Candidates.Any(c => ReferenceEquals(c, r))) && !remaining.Any(r => doc.Deferred.Contains(r)), "owned candidate rows only, no deferred or stop-fence DELETE member " + count);
            }
            var first = selected[0].File;
            Throws(() => NativeRecoveredControlHandoff.ResidualSelectedCore(doc, new[] { first, first }), "duplicate selected original absence denied");
            // Each variant changes one field of the first tuple; a match on the rest must still be
            // rejected.
            foreach (var wrong in new[]
            {
                first with { Path = first.Path + ".foreign" },
                first with { Volume = "foreign" },
                first with { FileId = "foreign" },
                first with { Bytes = first.Bytes + 1 },
                first with { Sha256 = new string('d', 64) }
            })
            {
                Throws(() => NativeRecoveredControlHandoff.ResidualSelectedCore(doc, new[] { wrong }), "changed full original tuple cannot remove a DELETE member " + checks.Count);
            }
            foreach (var row in doc.Deferred)
            {
                Throws(() => NativeRecoveredControlHandoff.ResidualSelectedCore(doc, new[] { row.File }), "deferred original cannot become an absent selected member: " + row.Role);
            }
            foreach (var row in doc.CompletedArchives)
            {
                Throws(() => NativeRecoveredControlHandoff.ResidualSelectedCore(doc, new[] { row.File }), "already-completed archive cannot become a control DELETE member");
            }
            // Reporting every selected file absent must leave nothing, not an invented holder.
            var zero = NativeRecoveredControlHandoff.ResidualSelectedCore(doc, selected.Select(r => r.File).ToArray());
            Guard(zero.Length == 0, "complete local set yields no invented absent-file holder or completion grant");
            // Any selected row ExclusiveCore marks exclusive must carry one of the three lock
            // roles named here.
            Guard(selected.Where(NativeRecoveredControlHandoff.ExclusiveCore).All(r => r.Role is "INSTALLATION_CATALOG_LOCK" or "P1_USE_LOCK" or "PROFILE_MAINTENANCE_LOCK"), "existing selected locks retain exclusive reopen mode");
        });
        if (!OperatingSystem.IsWindows())
        {
            foreach (var call in new Action[]{ () => NativeRecoveredControlHandoff.OpenResidualWindows(null!, null!, null!, null!, null!, null!, null!, null!), () => InstallationUninstallResidualControlHandoff.InspectWindows(null!, null!, null!, null!, null!, null!, null!, null!) })
            {
                var denied = false;
                try { call(); } catch (PlatformNotSupportedException) { denied = true; }
                Guard(denied, "residual DELETE entry denies Linux before inputs " + checks.Count);
            }
        }
        return new { component = "RESIDUAL_CONTROL_HANDOFF_COMPONENT_PASS", checks, result = "IMPLEMENTED_WINDOWS_NOT_RUN", windowsEnd = "NOT_RECREATED", linux = "NOT_IMPLEMENTED", packaging = "NOT_IMPLEMENTED", status = "NOT_RUN" };
        void Guard(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
        // Passes only on InvalidDataException; any other exception propagates, and a normal return
        // fails with the label.
        void Throws(Action call, string label)
        {
            try { call(); } catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
    }
}
