/*
 * Records carrying a report job start request and retained job history.
 */
using System.Net.Sockets;

namespace WebRaporMotoru.Web;

internal sealed record StartReportJob(string Format, PrintReportRequest Report);

internal sealed record ReportJobHistory(int RetentionHours, ReportJobStatus[] Jobs);
