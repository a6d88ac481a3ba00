/*
 * Holds one snapshot of the update journal: its protocol tag, highest sequence number, acceptance
 * intent and several status strings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace Ralbevia.Updates;

public sealed record UpdateJournalInventoryObservation(
    string Protocol,
    long HighestSequence,
    HistoricalSignedUpdateAcceptance Intent,
    string Status,
    string PackageVerification,
    string InstallAuthorization,
    string RemovalAuthorization,
    string FreshMutation);
