/*
 * Reports how the running process was installed, based on its package identity and signature kind,
 * and gives the version of the executing assembly.
 */
using System.Reflection;
using Windows.ApplicationModel;

namespace SalonManagement.Services.AppUpdates;

public static class AppDistributionInfo
{
    /// <summary>How this process was installed (Store entitlement vs internal sideload).</summary>
    public static AppDistributionKind ResolveKind()
    {
        try
        {
            var pkg = Package.Current;
            if (pkg?.Id == null) return AppDistributionKind.Unpackaged;
            return pkg.SignatureKind == PackageSignatureKind.Store
                ? AppDistributionKind.Store
                : AppDistributionKind.Sideload;
        }
        catch (InvalidOperationException)
        {
            // Package.Current throws this when the process has no package identity, so that case
            // counts as unpackaged too.
            return AppDistributionKind.Unpackaged;
        }
    }

    /// <summary>
    /// An assembly without a version number reports 1.0.0.0.
    /// </summary>
    public static Version CurrentAssemblyVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
}
