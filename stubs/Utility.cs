// Stand-in for the outside extractor utility libraries (Autodesk.ExtractorUtility, its Log part,
// Autodesk.RevitExtractor.Data): error codes, messages, settings, reporting, timing and model
// information.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Autodesk.ExtractorUtility
{
    public enum ErrorCodes { None, GeneralException }
    public enum ExtractorErrorCodes { None, GeneralException }
    public enum GeometryNodeMessageType { Info, Warning, Error }

    public class GeometryNodeMessage
    {
        public GeometryNodeMessage(GeometryNodeMessageType type, ErrorCodes code, string nodeId, string message)
        {
            Type = type; Code = code; NodeId = nodeId; Message = message;
        }
        public GeometryNodeMessageType Type { get; }
        public ErrorCodes Code { get; }
        public string NodeId { get; }
        public string Message { get; }
        public override string ToString() => $"{Type} {Code} element {NodeId}: {Message}";
    }

    public static class Config
    {
        public static int ThresholdFor10000ElementsInSeconds { get; } = 30;
    }

    public static class ExceptionReporter
    {
        public static void Report(string message, Exception exception) => Console.Error.WriteLine("{0} {1}", message, exception.Message);
    }
}

namespace Autodesk.ExtractorUtility.Log
{
    public class AccumulativeLogTimer
    {
        public static readonly Dictionary<string, TimeSpan> Totals = new Dictionary<string, TimeSpan>();

        /// <summary>Adds the time until Dispose to the total of its name.</summary>
        public class Accumulator : IDisposable
        {
            private readonly string m_name;
            private readonly Stopwatch m_watch = Stopwatch.StartNew();
            public Accumulator(string name) { m_name = name; }
            public void Dispose()
            {
                lock (Totals)
                    Totals[m_name] = (Totals.TryGetValue(m_name, out var t) ? t : TimeSpan.Zero) + m_watch.Elapsed;
            }
        }
    }
}

namespace Autodesk.RevitExtractor.Data
{
    public class ModelInformation
    {
        public ModelInformation(string linkUniqueId, string pathName) { LinkUniqueId = linkUniqueId; PathName = pathName; }
        public string LinkUniqueId { get; }
        public string PathName { get; }
    }

    public interface IPropertyProvider { }
}
