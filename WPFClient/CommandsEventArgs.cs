using OBMETRO.SmartCard.Communication.API;
using System;
using System.Collections.Generic;

/// <summary>
/// Carries a reader's name, id and status together with the commands addressed to it; the fields
/// are public and mutable.
/// </summary>
public sealed class CommandsEventArgs : EventArgs
{
    public string readerName;
    public string readerId;
    public string status;

    public List<SmartCardCommand> commands;

    public CommandsEventArgs(string readerName, string readerId, string status, List<SmartCardCommand> commands)
    {
        this.readerName = readerName;
        this.readerId = readerId;
        this.status = status;
        this.commands = commands;
    }
}
