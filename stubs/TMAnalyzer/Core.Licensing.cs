// Stand-in for the analyzer's (TMAnalyzer's) licence check. It always refuses:
// no licence server or key exists for it here.
namespace TMAnalyzer.Core.Licensing;

public static class LicenseService
{
    /// <summary>True when a licence for the project is held; the stand-in holds none.</summary>
    public static bool HasLicense(string project) => false;
}
