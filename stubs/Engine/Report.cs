// Stand-in for the report engine's API (net.windward.api.csharp.Report and its output formats, TemplateMetrics,
// net.windward.tags.BaseTag). The real renderer is proprietary and is not rebuilt: a report is the template's body
// as plain text with each ${variable} replaced by its value, for every output format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using net.windward.datasource;
using net.windward.tags;
using WindwardArrow.net.windward.arrow.schedule;
using WindwardInterfaces.net.windward.api.csharp;
using WindwardReportsAPI.net.windward.api.csharp;

namespace net.windward.tags
{
    /// <summary>A tag found in a template: here each ${name} placeholder of the body.</summary>
    public class BaseTag
    {
        internal BaseTag()
        {
        }
    }
}

namespace WindwardReportsAPI.net.windward.api.csharp
{
    /// <summary>Fills the ${name} placeholders of a template body.</summary>
    internal static class TextRenderer
    {
        internal static readonly Regex Placeholder = new Regex(@"\$\{([^}]+)\}");

        internal static string Render(EngineFile file, IDictionary<string, object> values)
        {
            return Placeholder.Replace(file.Body, m =>
            {
                var name = m.Groups[1].Value.Trim();
                object value;
                if (values.TryGetValue(name, out value) && value != null)
                    return Format(value);
                var declared = file.Variables.FirstOrDefault(v => v.Name == name);
                return declared != null ? Format(declared.DefaultValues.FirstOrDefault()?.Value ?? "") : m.Value;
            });
        }

        private static string Format(object value)
        {
            if (value is DateTime date)
                return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace net.windward.api.csharp
{
    /// <summary>
    /// One report run: ProcessSetup reads the template, ProcessData opens and reads the data sources and takes the
    /// variable values from their Map, ProcessComplete writes the text to the output stream (left open).
    /// </summary>
    public abstract class Report
    {
        private readonly Stream template;
        private readonly Stream output;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private EngineFile file;

        protected Report(Stream template, Stream output)
        {
            this.template = template ?? throw new ArgumentNullException(nameof(template));
            this.output = output ?? throw new ArgumentNullException(nameof(output));
        }

        public static string Version => typeof(Report).Assembly.GetName().Version.ToString();

        public static TemplateMetrics GetMetrics(Stream template)
        {
            return new TemplateMetrics(EngineFile.Load(template));
        }

        public void ProcessSetup()
        {
            file = EngineFile.Load(template);
        }

        public void ProcessData(IDictionary<string, IReportDataSource> dataSources)
        {
            RequireSetup();
            foreach (var pair in dataSources)
            {
                (pair.Value as ReportDataSourceBase)?.Open();
                if (pair.Value?.Map != null)
                    foreach (var variable in pair.Value.Map)
                        values[variable.Key] = variable.Value;
            }
        }

        public void ProcessComplete()
        {
            RequireSetup();
            var bytes = new UTF8Encoding(false).GetBytes(TextRenderer.Render(file, values));
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        private void RequireSetup()
        {
            if (file == null)
                throw new InvalidOperationException("ProcessSetup must be called first.");
        }
    }

    public class ReportPdf : Report
    {
        public ReportPdf(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportDocx : Report
    {
        public ReportDocx(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportXlsx : Report
    {
        public ReportXlsx(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportPptx : Report
    {
        public ReportPptx(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportCsv : Report
    {
        public ReportCsv(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportHtml : Report
    {
        public ReportHtml(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportRtf : Report
    {
        public ReportRtf(Stream template, Stream output) : base(template, output) { }
    }

    /// <summary>What a template declares: its tags, data sources, the POD guids it uses and its auto-tag data.</summary>
    public class TemplateMetrics
    {
        internal TemplateMetrics(EngineFile file)
        {
            AutoTagData = file.DataSources.Count > 0 || file.Variables.Count > 0 ? file.Xml : null;
            Tags = new List<BaseTag[]> { TextRenderer.Placeholder.Matches(file.Body).Cast<Match>().Select(m => new BaseTag()).ToArray() };
            TemplateDatasources = file.DataSources.Select(EngineFile.Describe).ToList();
            PodGuids = file.PodGuids;
        }

        /// <summary>The template's declarations for DocumentDataBuffer.LoadProfiles; null when it declares no variables or data sources.</summary>
        public string AutoTagData { get; }
        public List<BaseTag[]> Tags { get; }
        public List<Dictionary<string, string>> TemplateDatasources { get; }
        public List<string> PodGuids { get; }
    }
}
