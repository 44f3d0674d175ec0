using OBMETRO.SmartCard.Communication;
using System;

/// <summary>
/// Identifies the connection (its CardReaderHub) a delete command targets.
/// </summary>
public sealed class ReaderSelectedEventArgs : EventArgs
{
    public Guid readerId;
    public ReaderSelectedEventArgs(Guid readerId)
    {
        this.readerId = readerId;
    }

}
