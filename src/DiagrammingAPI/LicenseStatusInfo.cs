/*
 * Turns a license reply in JSON into a COM-visible status object. The constructor parses the text
 * with Json.NET and rejects unusable replies with EditorException. It then copies the license
 * type, days left and feature names into read-only properties.
 */
namespace DiagrammingAPI
{
    using Newtonsoft.Json;
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    [Guid("9A0DFF65-786E-446C-8755-A387A2B452DA")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(ILicenseStatusInfo))]
    [ProgId("DiagrammingAPI.LicenseStatusInfo")]
    public class LicenseStatusInfo : ILicenseStatusInfo
    {
        public LicenseState Status { get; private set; }
        public int DaysLeft { get; private set; }
        public string FeatureList { get; private set; } = "";

        public LicenseStatusInfo(string respJson)
        {
            LicenseResponse response = null;

            if (string.IsNullOrEmpty(respJson))
            {
                throw new EditorException("LicenseInfo JSON is empty");
            }

            try
            {
                response = JsonConvert.DeserializeObject<LicenseResponse>(respJson);
            }
            catch (JsonException jsonError)
            {
                throw new EditorException("Failed to parse license JSON", jsonError);
            }

            // JSON text such as "null" deserializes to no object and is rejected here.
            if (response == null)
            {
                throw new EditorException("Failed to parse license JSON (2)");
            }
            // A nonzero code throws with the reply's message, or with a fixed text when the reply
            // has none.
            if (response.returnCode != 0)
            {
                throw new EditorException(response.message != null ? response.message : "License retrieval failed.");
            }

            // The cast doesn't check the value, so a number that LicenseState doesn't define is
            // kept as it is.
            Status = (LicenseState)response.licenseTypeVal;
            DaysLeft = response.daysLeft;
            // Example: features ["a","b"] gives "a,b", and a missing list gives an empty string.
            FeatureList = response.features == null ? "" : string.Join(",", response.features);

        }
    }
}
