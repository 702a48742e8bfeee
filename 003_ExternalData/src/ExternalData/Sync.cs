using System;
using System.Collections.Generic;
using RaceLib;
using Tools;

namespace ExternalData;

/// <summary>The services an event can be synchronised with; the name is what the user sees.</summary>
public enum SyncType
{
    FPVTrackside,
    MultiGP,
}

/// <summary>One service's synchroniser for the signed-in login.</summary>
public interface ISync
{
    SyncType SyncType { get; }
    bool CanSyncDownRoundRaces { get; }
    /// <summary>The club of the signed-in login.</summary>
    Guid ClubID { get; }
    /// <summary>Signs in with the saved or given credentials; false (and why) when refused.</summary>
    bool Login(string auth, out string error);
    /// <summary>The login's events on the service; never null.</summary>
    IEnumerable<RemoteEventInfo> GetRemoteEvents();
    /// <summary>Queues the work that brings the event (its pilots and their channels, no races) into the local database.</summary>
    void SyncDownEvent(WorkSet workSet, WorkQueue workQueue, RemoteEventInfo remoteEventInfo);
    /// <summary>Queues the work that sends the event with its results to the service; none when there is nothing to send.</summary>
    void SyncUp(WorkSet workSet, WorkQueue workQueue, EventManager eventManager);
}

/// <summary>An event as a service lists it.</summary>
public class RemoteEventInfo
{
    public SyncType Source { get; set; }
    public Guid ID { get; set; }
    public string Name { get; set; }
    public DateTime Start { get; set; }

    public override string ToString() => Name + " (" + Start.ToString("yyyy-MM-dd") + ", " + Source + ")";
}

/// <summary>What every request to a service carries: its command, and the session once signed in.</summary>
public interface IRequest
{
    string CommandType { get; }
    string SessionID { get; set; }
    /// <summary>The address under the service's domain to send to; empty for its default.</summary>
    string URL { get; set; }
}

/// <summary>The part of every reply that says whether the request was done.</summary>
public class Response
{
    public bool Success { get; set; }
    public string Error { get; set; }

    public Response()
    {
    }
}
