/*
 * Holds a license reply that Json.NET fills by field name in LicenseStatusInfo. Only returnCode,
 * message, licenseTypeVal, daysLeft and features are read there.
 */
namespace DiagrammingAPI
{
    class LicenseResponse
    {
        public int returnCode;

        public string message;

        public string licenseId;
        public string productId;
        public string productAcronym;
        public string clientSignature;
        public string licenseeName;
        public string licenseType;
        public int licenseTypeVal;
        public int daysLeft;
        public bool isLicenseValid;
        public string[] features;
    }
}
