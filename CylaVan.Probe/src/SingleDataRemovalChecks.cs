/*
 * Runs a scripted set of checks against UninstallSingleDataRemoval inside a fresh temporary
 * directory. Each passing check appends its label to a list, and the first failure throws. One
 * descriptor is built around a real 18-byte file and armed once. Later checks try to re-arm it,
 * feed it altered descriptors or altered armed.json bytes, delete the source, and plant
 * outcome.json markers, asserting the exact inspection result or InvalidDataException each time.
 * The steps depend on order because every later check reuses the first armed.json, which is
 * restored after each mutation and compared byte for byte at the end. The whole root is deleted
 * recursively in the finally block, whether the checks pass or fail.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static class SingleDataRemovalChecks
{
    internal static object Run()
    {
        var checks = new System.Collections.Generic.List<string>();
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "ralbevia-single-data-removal-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(root);
        var binding = new UninstallCleanupAttemptBinding(
            "cylavan.uninstall-cleanup-attempt-binding.v1",
            Guid.NewGuid(), Guid.NewGuid(), new string('a', 64), new string('b', 64),
            new string('c', 64), new string('d', 64), "S-1-5-21-101-102-103-1001", 2);
        var source = System.IO.Path.Combine(root, "synthetic-source.bin");
        System.IO.File.WriteAllBytes(source, System.Text.Encoding.ASCII.GetBytes("OWN SYNTHETIC DATA"));
        // The length 18 equals the byte count of "OWN SYNTHETIC DATA" (3+1+9+1+4). The later
        // mutation sets it to 19 to be exactly one byte off.
        var file = new InventoryDataFile(source, 18, new string('a', 64), new string('0', 16), new string('1', 32));
        var descriptor = new SingleDataRemovalDescriptor(
            "cylavan.single-data-removal-descriptor.v1", binding, new string('e', 64), file);
        int calls = 0;
        try
        {
            // The callback only counts calls, and the assert requires exactly three invocations
            // during a successful arm.
            UninstallSingleDataRemoval.ArmCore(root, descriptor, () => calls++);
            Assert(calls == 3 && System.IO.File.Exists(source) &&
                UninstallSingleDataRemoval.InspectMarkersCore(root, descriptor) ==
                "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED",
                "durable ARMED record validates three times and preserves synthetic original without completion claim");
            // These bytes are the baseline for the overwrite check, for restoring after each
            // mutation, and for the final comparison before the result is returned.
            var firstBytes = System.IO.File.ReadAllBytes(System.IO.Path.Combine(root, "armed.json"));
            bool refused = false;
            try
            {
                // A second arm on the same root with an identical descriptor must fail with
                // IOException. Any other exception escapes and fails the run.
                UninstallSingleDataRemoval.ArmCore(root, descriptor, () => { });
            }
            catch (System.IO.IOException)
            {
                refused = true;
            }
            Assert(refused && System.IO.File.ReadAllBytes(System.IO.Path.Combine(root, "armed.json")).AsSpan()
                .SequenceEqual(firstBytes), "exact retry cannot reset or overwrite original ARMED record");
            // Each variant changes exactly one field through a record `with` copy. Reading the
            // original record with any of them must raise InvalidDataException.
            var changed = new[]
            {
                descriptor with { PlanSha256 = new string('9', 64) },
                descriptor with { Binding = binding with { UninstallId = Guid.NewGuid() } },
                descriptor with { File = file with { FileId = new string('9', 32) } },
                descriptor with { File = file with { Sha256 = new string('9', 64) } }
            };
            foreach (var item in changed)
            {
                Expect(() => UninstallSingleDataRemoval.ReadArmedCore(root, item),
                    "foreign plan/operation/native ID/content cannot recover original ARMED record");
            }
            // The three contents are the original plus one trailing space (byte 32), a serialized
            // descriptor whose Bytes is 19 instead of 18, and a zero-filled buffer of 1,048,577
            // bytes, one past 1 MiB.
            var mutations = new[]
            {
                firstBytes.Concat(new byte[] { 32 }).ToArray(),
                JsonSerializer.SerializeToUtf8Bytes(descriptor with
                {
                    File = file with { Bytes = 19 }
                }),
                new byte[1_048_577]
            };
            foreach (var mutated in mutations)
            {
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(root, "armed.json"), mutated);
                Expect(() => UninstallSingleDataRemoval.ReadArmedCore(root, descriptor),
                    "noncanonical changed or oversized ARMED record refused");
                // Putting the original bytes back means each mutation is tested alone, and later
                // checks start from the genuine record.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(root, "armed.json"), firstBytes);
            }
            System.IO.File.Delete(source);
            Assert(UninstallSingleDataRemoval.InspectMarkersCore(root, descriptor) ==
                "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED",
                "source absence cannot upgrade ARMED intent to native removal confirmation");
            // The commitment is the lowercase hex SHA-256 of the encoded descriptor, so this
            // marker is tied to this exact descriptor.
            var commitment = System.Convert.ToHexStringLower(SHA256.HashData(
                UninstallSingleDataRemoval.Encode(descriptor)));
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(root, "outcome.json"),
                JsonSerializer.SerializeToUtf8Bytes(new SingleDataRemovalMarker(
                    "cylavan.single-data-removal-marker.v1", commitment,
                    "ORIGINAL_HANDLE_CLOSED_FILE_REMOVED")));
            Assert(UninstallSingleDataRemoval.InspectMarkersCore(root, descriptor) ==
                "LOCAL_OUTCOME_RECORD_NOT_FRESH_NATIVE_PROOF",
                "caller-created local outcome bytes never become fresh native proof or removal capability");
            // The same marker with a commitment that does not match must make inspection throw
            // rather than return a state.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(root, "outcome.json"),
                JsonSerializer.SerializeToUtf8Bytes(new SingleDataRemovalMarker(
                    "cylavan.single-data-removal-marker.v1", new string('9', 64),
                    "ORIGINAL_HANDLE_CLOSED_FILE_REMOVED")));
            Expect(() => UninstallSingleDataRemoval.InspectMarkersCore(root, descriptor),
                "foreign outcome commitment cannot match original ARMED record");
            // Each of these status labels must be rejected by Eligible.
            foreach (var status in new[]
            {
                "UNPROVEN_AUXILIARY_CONTENT_PRESERVE",
                "REMOVED",
                "UNKNOWN",
                "RAW_SHARED_MEMORY"
            })
            {
                Assert(!UninstallSingleDataRemoval.Eligible(status),
                    "opaque or caller removal label cannot authorize matched graph deletion");
            }
            // Separate subdirectories keep these arm attempts from touching the armed.json under
            // root.
            var refusedRoot = System.IO.Path.Combine(root, "refused");
            System.IO.Directory.CreateDirectory(refusedRoot);
            refused = false;
            try
            {
                UninstallSingleDataRemoval.ArmCore(refusedRoot, descriptor, () => { throw new OperationCanceledException(); });
            }
            catch (OperationCanceledException)
            {
                refused = true;
            }
            Assert(refused && !System.IO.File.Exists(System.IO.Path.Combine(refusedRoot, "armed.json")),
                "authority refusal before reservation creates no ARMED record");
            var interruptedRoot = System.IO.Path.Combine(root, "interrupted");
            System.IO.Directory.CreateDirectory(interruptedRoot);
            // The counter is reset so InterruptAfterFlush throws on the second callback of this
            // arm call.
            calls = 0;
            refused = false;
            try
            {
                UninstallSingleDataRemoval.ArmCore(interruptedRoot, descriptor, InterruptAfterFlush);
            }
            catch (OperationCanceledException)
            {
                refused = true;
            }
            // The record must already read as ARMED even though arming was cut off by the
            // exception.
            Assert(refused && UninstallSingleDataRemoval.InspectMarkersCore(interruptedRoot, descriptor) ==
                "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED",
                "lost response after durable flush leaves ARMED without outcome claim");
            // Only off Windows, each Windows entry point must throw PlatformNotSupportedException.
            // The null and dummy arguments mean the platform refusal has to come before any
            // argument is used.
            if (!OperatingSystem.IsWindows())
            {
                bool refusedApi = false;
                try
                {
                    NativeDataRemovalConfirmation.FromConfirmedWindows(null!);
                }
                catch (PlatformNotSupportedException)
                {
                    refusedApi = true;
                }
                Assert(refusedApi, "live native confirmation cannot be manufactured from metadata on Linux");
                refusedApi = false;
                try
                {
                    UninstallSingleDataRemoval.ConfirmWindows(root, descriptor, null!, () => { });
                }
                catch (PlatformNotSupportedException)
                {
                    refusedApi = true;
                }
                Assert(refusedApi, "production outcome writer requires Windows kernel confirmation before any mutation");
                refusedApi = false;
                try
                {
                    UninstallSingleDataRemoval.ApplyWindows("absent", "pin", "attempt", "intents", "target", root);
                }
                catch (PlatformNotSupportedException)
                {
                    refusedApi = true;
                }
                Assert(refusedApi, "actual single-file removal refuses Linux before request access or destructive operation");
            }
            // This confirms that none of the negative steps changed the armed record's bytes.
            Assert(System.IO.File.ReadAllBytes(System.IO.Path.Combine(root, "armed.json")).AsSpan()
                .SequenceEqual(firstBytes), "negative corpus preserves original ARMED evidence");
            return new
            {
                result = "SINGLE_DATA_REMOVAL_MARKERS_COMPONENT_PASS",
                checks,
                realAcl = "NOT_RUN",
                pinHandle = "NOT_RUN",
                destructiveDelete = "NOT_IMPLEMENTED",
                sOwneronformation = "NOT_RUN",
                postOutcomeClosure = "NOT_CONFIRMED"
            };
        }
        finally
        {
            System.IO.Directory.Delete(root, true);
        }

        // A false value throws with the label, so labels are recorded only for checks that pass,
        // in the order they ran.
        void Assert(bool value, string label)
        {
            if (!value) throw new Exception(label);
            checks.Add(label);
        }
        // Only InvalidDataException counts as the expected refusal. Other exceptions propagate,
        // and a normal return is turned into a failure.
        void Expect(Action action, string label)
        {
            try
            {
                action();
            }
            catch (System.IO.InvalidDataException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception(label);
        }
        void InterruptAfterFlush()
        {
            if (++calls == 2) throw new OperationCanceledException();
        }
    }
}
