/*
 * Bundles into one immutable record the release and issuer ECDsa keys, profile, update
 * configuration, binding, original and renewed evidence, renewal document and a timestamp, so they
 * travel together.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using CylaVan.Updates;
using CylaVan.Windows;
using Xunit;

namespace CylaVan.Windows.Tests;

public sealed class UninstallCleanupAttemptTests
{
    /// <summary>
    /// As a positional record, each parameter becomes an init-only property, and equality compares
    /// all nine values.
    /// </summary>
    internal sealed record RecoveryRenewalFixture(
        ECDsa Release,
        ECDsa Issuer,
        CollectorProfile Profile,
        ProfileUpdateConfiguration Configuration,
        UninstallCleanupAttemptBinding Binding,
        RecoveryRenewalEvidence Original,
        RecoveryRenewalEvidence Renewed,
        RecoveryRenewalDocument Document,
        DateTimeOffset Now);
}
