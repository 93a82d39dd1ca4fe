/*
 * Data contract for an API response whose JSON "data" field holds a list of strings.
 */
using System.Collections;
using System.Collections.Generic;

using Google.Apis.Requests;

namespace LicenseapiAppspotCom.Apis.OnHoldApi.v1.Data
{
    public class StringListBean : IDirectResponseSchema
    {
        [Newtonsoft.Json.JsonPropertyAttribute("data")]
        public virtual IList<string> Data { get; set; }

        public virtual string ETag { get; set; }
    }
}
