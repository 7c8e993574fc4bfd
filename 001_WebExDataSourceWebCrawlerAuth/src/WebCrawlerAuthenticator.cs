/*
 * Supplies a data source authenticator that does no real authentication or network work: every
 * login succeeds with an empty-named member, and every request returns an empty OK response.
 */
using System.Threading;
using Zalvetor.Logger;

namespace WebEx.DataSource.WebCrawlerAuth
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Net;
    using System.Threading.Tasks;
    using WebEx.SDK.DTO;
    using WebEx.SDK.Enums;
    using WebEx.SDK.Interfaces;

    /// <summary>
    /// With a Shared creation policy, the MEF container gives the same instance to every importer.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class WebCrawlerAuthenticator : ISdkAuthenticator, ISdkAuthenticatorProcessor
    {
        public MemberDto User { get; }

        public object GetExtraData(string description)
        {
            return null;
        }

        /// <summary>
        /// The task is already completed, so a caller can await it at once.
        /// </summary>
        public Task<RequestResponse> SendRequest(string urn, IList<RequestParameter> parmeters, ILogger logger, MethodType method = MethodType.Get, object additionalInfo = null, CancellationToken cancellationToken = default)
        {
            // The urn, parameters, method and cancellation token are ignored; the body is an empty
            // string with status 200.
            return Task.FromResult(new RequestResponse("", HttpStatusCode.OK));
        }

        public AuthenticationType AuthenticationType { get; }

        public string DataSourceName { get => "WebCrawler"; }

        public AuthResultDto Authenticate(ISdkCredential credential, DeviceInfo deviceInfo, ILogger logger)
        {
            // Credential and device info are never read, so any input, null included, yields
            // Success.
            return new AuthResultDto(ErrorType.Success, new MemberDto() { Name = "" });
        }
    }
}
