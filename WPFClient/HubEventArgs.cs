/*
 * Defines the delegates and event argument classes that carry hub data to handlers: a titled log
 * message, a connection's new state, a monitoring switch, a command list for a reader, and up to
 * three applets to read from a reader's card. Most classes take their values once in the
 * constructor and expose them read-only. ConnectionStateEventArgs instead has a parameterless form
 * with settable properties, filled in by whoever raises it. The command and applet classes name
 * the hub by both ID and name, along with the reader ID, so one handler can serve several hubs and
 * readers.
 */
using Microsoft.AspNet.SignalR.Client;
using OBMETRO.SmartCard.Communication.API;
using System;
using System.Collections.Generic;

public delegate void CommandsEventHandler(object sender, CommandsEventArgs args);
public delegate void ReaderCommandEventHandler(object sender, ReaderCommandEventArgs args);
public delegate void AppletMetadataChangedEventHandler(object sender, AppletMetadataChangedEventArgs args);
public delegate void MonitoringChangedEventHandler(object sender, MonitoringChangedEventArgs args);
public delegate void LogMessageEventHandler(object sender, LogMessageEventArgs args);
public delegate void ConnectionStateEventHandler(object sender, ConnectionStateEventArgs args);
public delegate void ReaderSelectedEventHandler(object sender, ReaderSelectedEventArgs args);

/// <summary>
/// A hub's log message, titled with the connection's name.
/// </summary>
public sealed class LogMessageEventArgs : EventArgs
{
    public LogMessageEventArgs(string title, string message)
    {
        this.Title = title;
        this.Message = message;
    }

    public string Title { get; }
    public string Message { get; }
}

/// <summary>
/// A hub connection's new state.
/// </summary>
public sealed class ConnectionStateEventArgs : EventArgs
{
    public string ID { get; set; }
    public string ConnectionName { get; set; }
    /// <summary>
    /// State is the SignalR client's ConnectionState value, such as Connecting, Connected,
    /// Reconnecting or Disconnected.
    /// </summary>
    public ConnectionState State { get; set; }
}

/// <summary>
/// Whether a hub wants the readers monitored.
/// </summary>
public sealed class MonitoringChangedEventArgs : EventArgs
{
    public MonitoringChangedEventArgs(bool enabled)
    {
        this.Enabled = enabled;
    }

    public bool Enabled { get; }
}

/// <summary>
/// Commands a hub sends for one of its readers.
/// </summary>
public sealed class ReaderCommandEventArgs : EventArgs
{
    public ReaderCommandEventArgs(string hubId, string hubName, string readerId, List<SmartCardCommand> commands)
    {
        this.HubId = hubId;
        this.HubName = hubName;
        this.ReaderId = readerId;
        // The list is stored as passed, not copied, so later changes by the sender or a handler
        // show through here.
        this.Commands = commands;
    }

    public string HubId { get; }
    public string HubName { get; }
    public string ReaderId { get; }
    public List<SmartCardCommand> Commands { get; }
}

/// <summary>
/// The applets a hub asks to have read from a reader's card.
/// </summary>
public sealed class AppletMetadataChangedEventArgs : EventArgs
{
    public AppletMetadataChangedEventArgs(string hubId, string hubName, string readerId, AppletMetadata primaryApplet, AppletMetadata secondaryApplet, AppletMetadata thirdApplet)
    {
        this.HubId = hubId;
        this.HubName = hubName;
        this.ReaderId = readerId;
        // No constructor argument is checked, so any of the three applets may be null.
        this.PrimaryApplet = primaryApplet;
        this.SecondaryApplet = secondaryApplet;
        this.ThirdApplet = thirdApplet;
    }

    public string HubId { get; }
    public string HubName { get; }
    public string ReaderId { get; }
    public AppletMetadata PrimaryApplet { get; }
    public AppletMetadata SecondaryApplet { get; }
    public AppletMetadata ThirdApplet { get; }
}
