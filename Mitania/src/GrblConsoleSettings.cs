using System;
using Mitania.MachineSettings;

namespace Mitania;

public enum GrblConnectionKind
{
    Serial,
    Tcp,
    WebSocket
}

public enum GrblRxBufferSizeMode
{
    Automatic,
    Manual
}

/// <summary>
/// Compatible and Buffered are the two streaming strategies for sending lines to the controller.
/// </summary>
public enum GrblStreamingMode
{
    Compatible,
    Buffered
}

public enum GrblConsoleInitialView
{
    Console,
    Macros
}

/// <summary>
/// Every controller reply is sorted into one of these kinds while streaming in buffered mode.
/// </summary>
internal enum GrblBufferedResponseKind
{
    Acknowledgement,
    Error,
    Alarm,
    Status,
    Message
}
