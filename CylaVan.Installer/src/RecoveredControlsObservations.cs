using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Data.Sqlite;

[assembly: SupportedOSPlatform("windows")]

namespace CylaVan.Installer;

/// <summary>
/// Observation of the recovered controls after an interrupted cleanup: counts of original files, candidates,
/// deferred files, absent completed archives and preserved directories, with the resulting status and
/// authorization decisions.
/// </summary>
public sealed record CurrentRecoveredControlsObservation(
	string Protocol,
	string RequestSha256,
	int OriginalFiles,
	int Candidates,
	int DeferredFiles,
	int CompletedArchivesAbsent,
	int PreservedDirectories,
	bool Renewed,
	string Status,
	string NativeGraphAdmission,
	string RemovalAuthorization,
	string UninstallCompletion,
	string CaptureAuthorization);

/// <summary>
/// Observation of the residual recovered controls: held remaining originals, absences after local outcomes,
/// whether the interrupted original is absent and the preserved deferred controls, with the resulting status
/// and authorization decisions. Descriptive data only.
/// </summary>
public sealed record ResidualRecoveredControlsObservation(
	string Protocol,
	string RequestSha256,
	int HeldRemainingOriginals,
	int CurrentAbsencesAfterLocalOutcomes,
	bool InterruptedOriginalAbsent,
	int PreservedDeferredControls,
	bool Renewed,
	string Status,
	string NativeGraphAdmission,
	string RemovalAuthorization,
	string UninstallCompletion,
	string CaptureAuthorization);
