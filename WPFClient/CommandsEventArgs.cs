using OBMETRO.SmartCard.Communication.API;
using System;
using System.Collections.Generic;

/// <summary>
/// Carries a hub's id and name and a reader's id together with the commands addressed to it; the
/// fields are public and mutable.
/// </summary>
public sealed class CommandsEventArgs : EventArgs
{
    public string hubId;
    public string hubName;
    public string readerId;

    public List<SmartCardCommand> commands;

    public CommandsEventArgs(string hubId, string hubName, string readerId, List<SmartCardCommand> commands)
    {
        this.hubId = hubId;
        this.hubName = hubName;
        this.readerId = readerId;
        this.commands = commands;
    }
}
