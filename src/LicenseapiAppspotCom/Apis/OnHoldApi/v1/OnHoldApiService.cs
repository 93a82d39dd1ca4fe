/*
 * Builds GET requests to the on-hold licence web API with the Google API client library. The
 * service supplies the server address, and each API method returns a request whose path is the
 * method name followed by its escaped arguments. CheckLicense yields a MyBean and
 * CheckUpdateVersion a StringListBean. Nothing is sent until the caller executes the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Google.Apis.Requests;
using Google.Apis.Services;

using LicenseapiAppspotCom.Apis.OnHoldApi.v1.Data;

namespace LicenseapiAppspotCom.Apis.OnHoldApi.v1
{
    public class OnHoldApiService : BaseClientService
    {
        // The setting ONHOLD_API_URI points the client at another server.
        private readonly string baseUri = Environment.GetEnvironmentVariable("ONHOLD_API_URI") ?? "https://licenseapi.appspot.com/_ah/api/onHoldApi/v1/";

        public OnHoldApiService(BaseClientService.Initializer initializer) : base(initializer)
        {
        }

        public override IList<string> Features => new string[0];

        public override string Name => "onHoldApi";

        /// <summary>
        /// The field is set when the service is constructed, so a later change to ONHOLD_API_URI
        /// affects only services created afterwards.
        /// </summary>
        public override string BaseUri => baseUri;

        public override string BasePath => "_ah/api/onHoldApi/v1/";

        public virtual OnHoldApiRequest<MyBean> CheckLicense(string productType, string licenseKey)
        {
            return new OnHoldApiRequest<MyBean>(this, "checkLicense", productType, licenseKey);
        }

        public virtual OnHoldApiRequest<StringListBean> CheckUpdateVersion(string productType)
        {
            return new OnHoldApiRequest<StringListBean>(this, "checkUpdateVersion", productType);
        }
    }

    // A GET of {methodName}/{pathParameters...}.
    public class OnHoldApiRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string methodName;
        private readonly string[] pathParameters;

        /// <summary>
        /// params lets each API method pass its path segments in order, any number of them.
        /// </summary>
        public OnHoldApiRequest(IClientService service, string methodName, params string[] pathParameters) : base(service)
        {
            this.methodName = methodName;
            this.pathParameters = pathParameters;
            InitParameters();
        }

        public override string MethodName => methodName;

        public override string HttpMethod => "GET";

        /// <summary>
        /// Each segment is percent-escaped and prefixed with a slash, so ("ONHOLD", "AB/12") gives
        /// checkLicense/ONHOLD/AB%2F12. With no segments the path is just the method name.
        /// </summary>
        public override string RestPath => methodName + string.Concat(pathParameters.Select(p => "/" + Uri.EscapeDataString(p)));
    }
}
