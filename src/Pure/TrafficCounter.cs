/*
 * Running totals for the mod's own traffic. Each Sent or Received call counts one message and adds
 * its size, and a negative size adds nothing; Refuse counts refusals.
 */
using System;

namespace Runeskald.Pure {

/// <summary>
/// What the mod itself sent and took in, and how many messages it refused
/// </summary>
internal sealed class TrafficCounter
{
    public long MessagesSent;
    public long BytesSent;
    public long MessagesReceived;
    public long BytesReceived;
    public long Refused;

    public void Sent(int bytes) { MessagesSent++; BytesSent += Math.Max(0, bytes); }
    public void Received(int bytes) { MessagesReceived++; BytesReceived += Math.Max(0, bytes); }
    public void Refuse() { Refused++; }
}
}
