// Stand-in for the host SDK's enumerations, with the members that the plug-in uses.
using System;

namespace WebEx.SDK.Enums
{
    public enum MethodType
    {
        Get
    }

    public enum AuthenticationType
    {
    }

    public enum ErrorType
    {
        Success,
        WebCrawlerSourceGeneralFailure,
        FailToAddEntities,
        CrawlerError,
        DATAEXTRACTION_BAD_INPUT,
        TECHNOLOGY_ERROR
    }

    public enum CategoryType
    {
        Internet,
        Web,
        Social,
        WebGeneric,
        Images,
        Videos
    }

    public enum DataSourceType
    {
        WebCrawler
    }

    public enum ContentType
    {
        String,
        Link,
        HTML,
        Bitmap
    }

    [Flags]
    public enum ElementContentType
    {
        Unknown = 0,
        VisitedWeb = 1,
        Screen = 2,
        FullPage = 4,
        WebFileScreenShot = 8,
        Image = 16,
        Video = 32,
        WebFile = 64
    }

    /// <summary>
    /// Zero is a file of no known type.
    /// </summary>
    public enum FileTypes
    {
        None = 0,
        Image,
        Html,
        Video,
        Text,
        Document
    }

    public enum EventType
    {
        VisitedPage
    }

    public enum SeverityType
    {
        Warning,
        Error,
        Fatal
    }

    public enum ExtractionStatusType
    {
        ExtractionInProgress
    }
}
