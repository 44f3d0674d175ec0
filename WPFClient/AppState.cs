/*
 * Holds process-wide static state: a readiness flag set through SetReady and read through
 * GetReady, plus a shared list of CardReaderHub clients.
 */
using Mindscape.Raygun4Net;
using OBMETRO.SmartCard.Communication;
using OBMETRO.SmartCard.SignalR.Common;
using System.Collections.Generic;

static class AppState
{
    private static bool ready;

    public static System.Collections.Generic.List<CardReaderHub> clientList = new List<CardReaderHub>();

    public static bool GetReady()
    {
        return ready;
    }

    public static void SetReady(bool set)
    {
        ready = set;
    }
}
