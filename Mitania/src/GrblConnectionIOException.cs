using System;
using System.IO;

namespace Mitania;

/// <summary>
/// The link to the controller failed while reading, writing or opening; the streamer treats it as
/// a connection fault, never as a controller reply.
/// </summary>
public sealed class GrblConnectionIOException : IOException
{
    public GrblConnectionIOException(string operation, string connectionDisplayName, Exception innerException)
        : base($"Errore di collegamento durante {operation} su {connectionDisplayName}: {innerException.Message}", innerException)
    {
    }
}
