using CylaVan.Windows;

namespace CylaVan.Installer;

/// <summary>The exact complete copied profile bound into resume authority.</summary>
/// <param name="ProfilePath">Full profile file path.</param>
/// <param name="Profile">Complete closed profile value.</param>
/// <param name="Configuration">Sibling update path/authority configuration.</param>
/// <param name="Activations">Historical package activations copied losslessly.</param>
/// <param name="Promotions">Retained configuration promotions copied losslessly.</param>
/// <param name="ResumeStores">Resume-store paths copied as values.</param>
/// <param name="PauseMarkers">Pause marker paths copied as values.</param>
/// <param name="RotationOrigins">Cached rotation policy origins copied as values.</param>
/// <param name="EnrollmentOrigins">Enrollment destinations copied as values.</param>
internal sealed record CopiedControlProfile(
    string ProfilePath,
    CollectorProfile Profile,
    ProfileUpdateConfiguration Configuration,
    ProfileActivationReceipt[] Activations,
    ConfigurationHandoffReceipt[] Promotions,
    int ResumeStores,
    int PauseMarkers,
    int RotationOrigins,
    int EnrollmentOrigins);
