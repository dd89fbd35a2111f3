/*
 * Holds configuration for the available document templates. Each definition carries display text,
 * ordering, tags, repository settings and a set of formats. Each format points to a template path
 * and has an optional thumbnail, a visibility flag and PDF settings. Repository type, store and
 * endpoint appear both at the top level and on each definition.
 */
using Soltelin.DocumentServices.Models;
using System;
using System.Collections.Generic;

namespace Soltelin.Common.Generate.OptionsModels
{
    public class TemplateDefinitionsOptions
    {
        public class TemplateDefinition
        {
            public string Type { get; set; }
            public string Description { get; set; }
            public string LongDescription { get; set; }
            public int Sequence { get; set; }
            public ICollection <string> Tags { get; set; }
            public string RepositoryType { get; set; }
            public string RepositoryStore { get; set; }
            public string RepositoryEndpoint { get; set; }
            public ICollection<TemplateFormat> Formats { get; set; }
        }

        public class TemplateFormat
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public string Path { get; set; }
            public string Thumbnail { get; set; }
            public bool Hidden { get; set; }
            public GeneratePdfOptions PdfSettings { get; set; }
        }

        public int LoaderCachePeriod { get; set; }
        public ICollection<TemplateDefinition> Definitions { get; set; }
        public string RepositoryType { get; set; }
        public string RepositoryStore { get; set; }
        public string RepositoryEndpoint { get; set; }
    }
}
