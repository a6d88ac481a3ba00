/*
 * Checks NativeDirectoryLease ancestor planning on paths under a temp root that is never created.
 * The plan must hold the leaves, shared parents and volume root once each, place each parent
 * before its child, and not depend on input order. Bad inputs must be refused with specific
 * InvalidDataException messages, two nested native structs must have the expected marshalled
 * sizes, and on non-Windows hosts acquiring a lease must throw PlatformNotSupportedException.
 * Labels accumulate and are returned with fixed status strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using global::CylaVan.Installer;

internal static class DirectoryIdentityChecks
{
    public static object Run()
    {
        var checks = new List<string>();
        void Pass(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // The exception filter matches only the exact message code. An InvalidDataException with
        // another message propagates, and a normal return throws with the label.
        void Refused(string code, Action action, string label)
        {
            try { action(); }
            catch (InvalidDataException error) when (error.Message == code) { checks.Add(label); return; }
            throw new Exception(label);
        }
        string root = Path.Combine(Path.GetTempPath(), "ralbevia-directory-plan-" + Guid.NewGuid().ToString("N"));
        string first = Path.Combine(root, "version", "UI");
        string second = Path.Combine(root, "version", "Uploader");
        // first is passed twice so that duplicate leaves also have to be collapsed.
        string[] plan = NativeDirectoryLease.PlanAncestors(new[] { first, second, first });
        Pass(plan.Contains(first) && plan.Contains(second) && plan.Contains(root) &&
             plan.Contains(Path.GetPathRoot(root)!), "planned closure contains both leaves, shared parents and volume root");
        Pass(plan.Distinct().Count() == plan.Length, "shared directory ancestors are represented once");
        // For each planned entry, the index of its trimmed parent path must be lower than the
        // entry's own index.
        bool order = true;
        foreach (string entry in plan)
        {
            string? parent = Directory.GetParent(entry)?.FullName;
            if (parent != null)
                order &= Array.IndexOf(plan, Path.TrimEndingDirectorySeparator(parent)) <
                         Array.IndexOf(plan, entry);
        }
        Pass(order, "every parent is acquired before each child in the planned closure");
        // Reversed input with the duplicate dropped must yield the identical sequence.
        Pass(plan.AsSpan().SequenceEqual(NativeDirectoryLease.PlanAncestors(new[] { second, first })),
             "closure ordering does not depend on caller input order");
        // root is only named, never created, so it must still be absent after planning.
        Pass(!Directory.Exists(root), "planning missing directories creates no files, keys or directories and proves no existence");
        Refused("directory_identity_path", () =>
        {
            NativeDirectoryLease.PlanAncestors(new[] { "relative" });
        }, "relative path cannot enter a native directory plan");
        Refused("directory_identity_path", () =>
        {
            NativeDirectoryLease.PlanAncestors(new[] { Path.Combine(root, "..", "alias") });
        }, "noncanonical parent traversal refuses planning");
        Refused("directory_identity_bound", () =>
        {
            NativeDirectoryLease.PlanAncestors(Array.Empty<string>());
        }, "empty directory set cannot become a claimed lease");
        Refused("directory_identity_bound", () =>
        {
            // All 513 entries are the same path, so the limit applies to the request count before
            // any deduplication.
            NativeDirectoryLease.PlanAncestors(Enumerable.Repeat(root, 513).ToArray());
        }, "directory request count is bounded before acquiring handles");
        // Builds 200 leaves, each 25 levels below root ("tree" + i, then 24 "d" segments). That is
        // 5,000 distinct directories under root from an input count well under 513.
        string[] extensive = Enumerable.Range(0, 200).Select(i =>
            Path.Combine(Enumerable.Concat(new[] { root, "tree" + i },
                Enumerable.Repeat("d", 24)).ToArray())).ToArray();
        Refused("directory_identity_bound", () =>
        {
            NativeDirectoryLease.PlanAncestors(extensive);
        }, "total ancestor fanout is bounded independently of input count");
        // Reflection fetches the non-public nested types, and Marshal.SizeOf reports their
        // unmanaged sizes of 24 and 52 bytes.
        foreach ((string name, int expectedSize) in new[] { ("FileIdentity", 24), ("HandleInfo", 52) })
        {
            Type type = typeof(NativeDirectoryLease).GetNestedType(name, System.Reflection.BindingFlags.NonPublic)!;
            Pass(Marshal.SizeOf(type) == expectedSize, "directory native ABI " + name + " matches documented layout size");
        }
        if (!OperatingSystem.IsWindows())
        {
            // using var disposes a lease if acquisition ever returns one. The three inputs cover a
            // plausible path, a relative name and an empty set.
            foreach ((Action action, string label) in new (Action, string)[]
            {
                (() => { using var lease = NativeDirectoryLease.AcquireWindows(new[] { first }); }, "existing-shaped path"),
                (() => { using var lease = NativeDirectoryLease.AcquireWindows(new[] { "missing" }); }, "invalid path"),
                (() => { using var lease = NativeDirectoryLease.AcquireWindows(Array.Empty<string>()); }, "empty request")
            })
            {
                bool refused = false;
                try { action(); }
                catch (PlatformNotSupportedException) { refused = true; }
                Pass(refused, "native directory lease rejects Linux before IO for " + label);
            }
            // The refusals must not have created root or any planned directory.
            Pass(!Directory.Exists(root), "all unsupported-platform requests leave planned filesystem paths absent");
        }
        // These status fields are constants; only Checks depends on this run.
        return new
        {
            Checks = checks,
            Sack = "NOT_RUN",
            Linux = "NOT_RUN",
            Windows = "NOT_RUN",
            WindowsParentPermission = "NOT_PROVEN",
            RuntimeHost = "NOT_RUN",
            Ci = "NONE",
            AtomicLineage = "NOT_RUN",
        };
    }
}
