// Stand-in for the host SDK's interfaces. The host imports the authenticator and the definition
// through MEF; the plug-in classes carry no [Export], so these interfaces carry [InheritedExport].
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;
using Zalvetor.Logger;

namespace WebEx.SDK.Interfaces
{
    [InheritedExport]
    public interface ISdkAuthenticator
    {
        AuthenticationType AuthenticationType { get; }

        string DataSourceName { get; }

        AuthResultDto Authenticate(ISdkCredential credential, DeviceInfo deviceInfo, ILogger logger);
    }

    public interface ISdkAuthenticatorProcessor
    {
        MemberDto User { get; }

        object GetExtraData(string description);

        Task<RequestResponse> SendRequest(string urn, IList<RequestParameter> parmeters, ILogger logger, MethodType method = MethodType.Get, object additionalInfo = null, CancellationToken cancellationToken = default);
    }

    public interface ISdkCredential
    {
    }

    [InheritedExport]
    public interface ISdkDsDefinition
    {
        DsDefinition Initialize();
    }

    public interface ISdkDsProcessor
    {
        void Start(ISdkAuthenticatorProcessor authenticator, ISdkServerProcessor serverProcessor, ILogger logger,
            string dataSourceId, Filter filter, AuthResultDto authResult, string personId);

        void Stop(bool isUserCreated);

        ExtractionStatusType ExtractionStatus { get; }
    }

    /// <summary>
    /// The host's side of an extraction: it stores files and entities and takes progress and errors.
    /// </summary>
    public interface ISdkServerProcessor
    {
        void SetCheckIsNetworkOnline(bool checkIsNetworkOnline);

        string OnGetID();

        AddFileResult OnAddFiles(string name, string extension, FileTypes type, Stream content);

        AddBigFilesResult OnAddBigFiles(string name);

        AddEntitiesResult OnAddEntities(List<IElement> entities, bool commit);

        void OnUpdateProgress(ExtractionStatusType status, bool isCompleted, int completedPercent, double progress, WebCrawlerProgress crawlProgress);

        void OnError(SdkException error);

        void OnFinishExtraction();
    }

    /// <summary>
    /// An entity handed to the host: an event or a file.
    /// </summary>
    public interface IElement
    {
    }
}
