namespace Ralbevia.Foundation;

public static partial class OcelExport
{
    /// <summary>
    /// ValidateScope, then the requester must be named, hold the request right and be granted
    /// every source in the scope.
    /// </summary>
    public static OcelExportScope Validate(OcelExportScope s, OcelExportAccess access)
    {
        var scope = ValidateScope(s);
        Require(access is not null && !string.IsNullOrWhiteSpace(access.Subject) && access.Subject.Length <= 512 && access.CanRequest &&
            access.SourceIds is not null && scope.SourceIds.All(access.SourceIds.Contains), "ocel_export_access");
        return scope;
    }
}
