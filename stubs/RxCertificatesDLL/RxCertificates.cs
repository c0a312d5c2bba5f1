// Stand-in for RxCertificatesDLL, the product's licence and certificate check (a DLL that can't be had here). It holds
// no certificate: every value asked for is the caller's default and no feature name is valid, so the app keeps its
// unlicensed defaults. It grants nothing.
namespace RxCertificatesDLL
{
    public static class RxCertificates
    {
        public static string GetCertificateString(string name, string defaultValue)
        {
            return defaultValue;
        }

        public static bool IsFeatureNameValid()
        {
            return false;
        }
    }
}
