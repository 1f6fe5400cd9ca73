using Mitania.Licensing;

namespace Mitania;

/// <summary>
/// One image attached to a bug report: the file it came from, shown in the list and used to skip
/// a file attached twice, and the compressed image as it is sent.
/// </summary>
public sealed class BugReportAttachmentItem
{
    public string SourcePath { get; init; } = string.Empty;
    public BugReportAttachmentPayload Payload { get; init; } = new();
}

/// <summary>
/// The screen video attached to a bug report, with the labels the window shows for it.
/// </summary>
internal sealed class BugReportVideoAttachmentItem
{
    public string FileName { get; init; } = string.Empty;
    public string SizeLabel { get; init; } = string.Empty;
    public string DetailsLabel { get; init; } = string.Empty;
    public BugReportAttachmentPayload Payload { get; init; } = new();
}
