// Stand-in for the host SDK's data objects, with the members that the plug-in and the host use.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using WebEx.SDK.Enums;
using WebEx.SDK.Interfaces;
using WebEx.SDK.ProviderSdk.DTO;

namespace WebEx.SDK.DTO
{
    public class MemberDto
    {
        public string Name { get; set; }
    }

    public class RequestResponse
    {
        public RequestResponse(string content, HttpStatusCode statusCode)
        {
            Content = content;
            StatusCode = statusCode;
        }

        public string Content { get; }

        public HttpStatusCode StatusCode { get; }
    }

    public class RequestParameter
    {
    }

    public class DeviceInfo
    {
    }

    public class AuthResultDto
    {
        public AuthResultDto(ErrorType result, MemberDto member)
        {
            Result = result;
            Member = member;
        }

        public ErrorType Result { get; }

        public MemberDto Member { get; }
    }

    public class DsDefinition
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public Image IconImage { get; set; }

        public List<CategoryType> Categories { get; set; }

        public Version Version { get; set; }

        public string Type { get; set; }

        public DataSourceType DataSourceType { get; set; }

        public ISdkDsProcessor Processor { get; set; }

        public DateTimeOffset ReleaseDate { get; set; }
    }

    public class Filter
    {
        public WebCrawlerSettingsDto WebCrawlerInfo { get; set; }
    }

    public class EventDto : IElement
    {
        public string Id { get; set; }

        public string ArtifactId { get; set; }

        public string SourceId { get; set; }

        public string OriginalId { get; set; }

        public EventType EventType { get; set; }

        public CategoryType Category { get; set; }

        public ElementContentType ContentType { get; set; }

        public string Description { get; set; }

        public string Subject { get; set; }

        public string AccountName { get; set; }

        public DateTimeOffset CreateTime { get; set; }

        public ParentDto Parent { get; set; }

        public List<ContentElement> ExtraData { get; set; }

        public List<FileDto> Files { get; set; }
    }

    public class ParentDto
    {
        public string ParentOriginalId { get; set; }
    }

    public class ContentElement
    {
        public string Label { get; set; }

        public string Text { get; set; }

        public ContentType ContentType { get; set; }
    }

    public class FileDto : IElement
    {
        public string Id { get; set; }

        public string ArtifactId { get; set; }

        public string SourceId { get; set; }

        public CategoryType Category { get; set; }

        public ElementContentType ContentType { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Extension { get; set; }

        public string Path { get; set; }

        public string AccountName { get; set; }

        public long Size { get; set; }

        public AddFileResult AddFileResult { get; set; }

        public DateTimeOffset CreateTime { get; set; }

        public DateTimeOffset ModifiedTime { get; set; }

        public DateTimeOffset PostTime { get; set; }
    }

    /// <summary>
    /// Where the host stored a file, and its extension.
    /// </summary>
    public class AddFileResult
    {
        public string Path { get; set; }

        public string Extention { get; set; }
    }

    public class AddBigFilesResult
    {
        public string BigFilePath { get; set; }
    }

    public class AddEntitiesResult
    {
        public ErrorType Result { get; set; }

        public SdkException Error { get; set; }
    }

    public class SdkException : Exception
    {
        public SdkException(ErrorType errorType, SeverityType severity, string message)
            : base(message)
        {
            ErrorType = errorType;
            Severity = severity;
        }

        public SdkException(ErrorType errorType, SeverityType severity, Exception innerException)
            : base(innerException.Message, innerException)
        {
            ErrorType = errorType;
            Severity = severity;
        }

        public ErrorType ErrorType { get; }

        public SeverityType Severity { get; }
    }

    public class WebCrawlerProgress
    {
        public string Currently { get; set; }

        public string From { get; set; }

        public int PagesCount { get; set; }

        public int FilesCount { get; set; }

        public double TotalSize { get; set; }
    }
}
