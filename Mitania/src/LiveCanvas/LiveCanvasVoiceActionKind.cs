namespace Mitania.LiveCanvas;

/// <summary>
/// None means the spoken phrase produced no action.
/// </summary>
internal enum LiveCanvasVoiceActionKind
{
    None,
    ExecuteCommand,
    ConfirmCommand,
    StartJob,
    StopJob
}
