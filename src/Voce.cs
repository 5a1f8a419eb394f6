using System;

/// <summary>
/// One message of the thread, the user's own or the server's.
/// </summary>
class Voce
{
    public readonly bool IsOwn;
    public readonly string Testo;
    public readonly long Timestamp = CurrentUnixMillis();

    public Voce(bool isOwn, string testo) { IsOwn = isOwn; Testo = testo; }

    public static long CurrentUnixMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
