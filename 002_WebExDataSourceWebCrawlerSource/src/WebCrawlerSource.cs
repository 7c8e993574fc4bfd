/*
 * Describes the web crawler data source to the SDK host: its name, resources, categories, type and
 * the processor that runs it.
 */
using WebEx.DataSource.WebCrawlerSource.Properties;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;
using WebEx.SDK.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace WebEx.DataSource.WebCrawlerSource
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class WebCrawlerSource : ISdkDsDefinition
    {
        /// <summary>
        /// Each call builds a new definition with a new WebCrawlerProcessor instance.
        /// </summary>
        public DsDefinition Initialize()
        {
            return new DsDefinition
            {
                Name = "WebCrawler",
                Title = Resources.Title,
                IconImage = Resources.Icon,
                Categories = new List<CategoryType>()
                {
                    CategoryType.Internet,
                    CategoryType.Web,
                    CategoryType.Social
                },
                Version = new Version(6, 0, 0, 0),
                Type = Resources.Type,
                DataSourceType = DataSourceType.WebCrawler,
                Processor = new WebCrawlerProcessor(),
                ReleaseDate = new DateTimeOffset(new DateTime(2006, 3, 21))
            };
        }
    }
}
