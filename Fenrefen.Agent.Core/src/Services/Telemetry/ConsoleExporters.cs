/*
 * Renders metric and log batches as plain text on a TextWriter. Each metric point prints a header
 * with name, description and unit, one indented line per tag, then its value. Each log record
 * prints one line with its body and attributes. Both exporters share Format, which prints values
 * in a culture-invariant form, and Write, which serializes output on the writer and turns write
 * errors into a Failure result.
 */
using System.Text;
using OpenTelemetry;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;

namespace Fenrefen.Agent.Core.Services.Telemetry;

internal sealed class ConsoleMetricExporter(TextWriter writer) : BaseExporter<Metric> {
    public override ExportResult Export(in Batch<Metric> batch) {
        var text = new StringBuilder();
        foreach (var metric in batch) {
            // The header is repeated per point, so a metric with three tag combinations prints its
            // name three times.
            foreach (ref readonly var metricPoint in metric.GetMetricPoints()) {
                text.Append("[otel] ").Append(metric.Name);
                if (metric.Description.Length > 0) {
                    text.Append(" — ").Append(metric.Description);
                }
                if (metric.Unit.Length > 0) {
                    text.Append(" (").Append(metric.Unit).Append(')');
                }
                text.AppendLine();

                foreach (var tag in metricPoint.Tags) {
                    text.Append("    ").Append(tag.Key).Append('=').AppendLine(Format(tag.Value));
                }

                // Metric types not listed here print only the header and tags.
                switch (metric.MetricType) {
                    case MetricType.LongSum:
                        text.Append("    value=").AppendLine(metricPoint.GetSumLong().ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case MetricType.LongGauge:
                        text.Append("    value=").AppendLine(metricPoint.GetGaugeLastValueLong().ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case MetricType.DoubleSum:
                        text.Append("    value=").AppendLine(metricPoint.GetSumDouble().ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case MetricType.DoubleGauge:
                        text.Append("    value=").AppendLine(metricPoint.GetGaugeLastValueDouble().ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case MetricType.Histogram:
                    case MetricType.ExponentialHistogram:
                        text.Append("    sum=").Append(metricPoint.GetHistogramSum());
                        text.Append(" count=").Append(metricPoint.GetHistogramCount());
                        // Min and max print only when the point recorded them.
                        if (metricPoint.TryGetHistogramMinMaxValues(out var min, out var max)) {
                            text.Append(" min=").Append(min);
                            text.Append(" max=").Append(max);
                        }
                        text.AppendLine();
                        break;
                }
            }
        }

        return Write(writer, text);
    }

    /// <summary>
    /// IFormattable values use the invariant culture, so 1.5 prints as "1.5" under any locale. A
    /// null value prints as an empty string.
    /// </summary>
    internal static string Format(object? value) => value is IFormattable formattable
        ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
        : value?.ToString() ?? "";

    internal static ExportResult Write(TextWriter writer, StringBuilder text) {
        // An empty batch writes nothing and still succeeds.
        if (text.Length == 0) {
            return ExportResult.Success;
        }

        try {
            // AgentTelemetry hands the same writer to both exporters. Locking on it keeps their
            // lines from interleaving.
            lock (writer) {
                writer.Write(text.ToString());
            }
            return ExportResult.Success;
        } catch (Exception) {
            return ExportResult.Failure;
        }
    }
}

/// <summary>
/// Prints one line per record, such as "[otel] event fenrefen.commit session.id=… prompt.id=…".
/// </summary>
internal sealed class ConsoleLogExporter(TextWriter writer) : BaseExporter<LogRecord> {
    public override ExportResult Export(in Batch<LogRecord> batch) {
        var text = new StringBuilder();
        foreach (var record in batch) {
            var body = record.Body;
            var attributes = new StringBuilder();
            // A null attribute list is treated as empty.
            foreach (var (key, value) in record.Attributes ?? []) {
                if (key == "{OriginalFormat}") {
                    // The record's own Body wins. {OriginalFormat} fills the body only when Body
                    // is null, and it is never printed as an attribute.
                    body ??= value as string;
                }
                else {
                    attributes.Append(' ').Append(key).Append('=').Append(ConsoleMetricExporter.Format(value));
                }
            }

            // With neither a body nor {OriginalFormat}, the line falls back to the event id name.
            // For example, Emit("commit", …) prints "[otel] event fenrefen.commit
            // event.name=commit …".
            text.Append("[otel] event ").Append(body ?? record.EventId.Name).Append(attributes).AppendLine();
        }

        return ConsoleMetricExporter.Write(writer, text);
    }
}
