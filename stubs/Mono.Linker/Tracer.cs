// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Mono.Cecil;

namespace Mono.Linker
{
    public partial class Tracer
    {
        protected readonly LinkContext context;
        readonly List<IDependencyRecorder> recorders = new List<IDependencyRecorder>();

        public Tracer(LinkContext context)
        {
            this.context = context;
        }

        public void AddRecorder(IDependencyRecorder recorder)
        {
            recorders.Add(recorder);
        }

        public void AddDirectDependency(object target, in DependencyInfo reason, bool marked = true)
        {
            foreach (var recorder in recorders)
                recorder.RecordDependency(target, reason, marked);
        }

        public void AddDependency(object source, object target, bool marked)
        {
            foreach (var recorder in recorders)
                recorder.RecordDependency(source, target, marked);
        }

        public void Finish()
        {
            foreach (var recorder in recorders)
                (recorder as IDisposable)?.Dispose();
            recorders.Clear();
        }
    }

    public class UnintializedContextFactory
    {
        public virtual AnnotationStore CreateAnnotationStore(LinkContext context) => new AnnotationStore(context);

        public virtual Tracer CreateTracer(LinkContext context) => new Tracer(context);
    }

    /// <summary>
    /// Writes each recorded edge as an element of a gzipped XML document; closed by Tracer.Finish.
    /// </summary>
    public class XmlDependencyRecorder : IDependencyRecorder, IDisposable
    {
        readonly LinkContext _context;
        XmlWriter _writer;

        public XmlDependencyRecorder(LinkContext context, string fileName)
        {
            _context = context;
            var directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
            Directory.CreateDirectory(directory);
            Stream stream = File.Create(fileName);
            if (!fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                stream = new GZipStream(stream, CompressionLevel.Optimal);
            _writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, CloseOutput = true });
            _writer.WriteStartDocument();
            _writer.WriteStartElement("dependencies");
        }

        public void RecordDependency(object source, object target, bool marked)
        {
            if (_writer == null || (_context.EnableReducedTracing && !marked))
                return;
            _writer.WriteStartElement("edge");
            _writer.WriteAttributeString("b", Describe(source));
            _writer.WriteAttributeString("e", Describe(target));
            if (marked)
                _writer.WriteAttributeString("mark", "1");
            _writer.WriteEndElement();
        }

        public void RecordDependency(object target, in DependencyInfo reason, bool marked)
        {
            if (_writer == null || (_context.EnableReducedTracing && !marked))
                return;
            _writer.WriteStartElement("edge");
            _writer.WriteAttributeString("b", Describe(reason.Source));
            _writer.WriteAttributeString("e", Describe(target));
            _writer.WriteAttributeString("kind", reason.Kind.ToString());
            if (marked)
                _writer.WriteAttributeString("mark", "1");
            _writer.WriteEndElement();
        }

        static string Describe(object item) => item switch
        {
            null => "",
            IMemberDefinition member => member.FullName,
            AssemblyDefinition assembly => assembly.FullName,
            ModuleDefinition module => module.Name,
            _ => item.ToString(),
        };

        public void Dispose()
        {
            if (_writer == null)
                return;
            _writer.WriteEndElement();
            _writer.WriteEndDocument();
            _writer.Dispose();
            _writer = null;
        }
    }
}
