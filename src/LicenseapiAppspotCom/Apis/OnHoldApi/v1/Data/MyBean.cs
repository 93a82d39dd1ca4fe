/*
 * Data contract for an API response whose JSON "data" field holds one string.
 */
using Google.Apis.Requests;

namespace LicenseapiAppspotCom.Apis.OnHoldApi.v1.Data
{
    public class MyBean : IDirectResponseSchema
    {
        [Newtonsoft.Json.JsonPropertyAttribute("data")]
        public virtual string Data { get; set; }

        public virtual string ETag { get; set; }
    }
}
