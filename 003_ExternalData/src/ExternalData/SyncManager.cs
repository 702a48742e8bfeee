using System;
using System.Collections.Generic;
using System.Linq;
using RaceLib;
using Tools;

namespace ExternalData;

/// <summary>
/// Runs an event's synchronisation with each service, one job at a time on its own queue, and
/// tells how it goes: started, each item done, an error, finished.
/// </summary>
public class SyncManager : IDisposable
{
    private readonly List<ISync> syncs;
    private readonly EventManager eventManager;
    private readonly WorkQueue workQueue = new WorkQueue("Sync");
    private WorkSet running;

    public event Action<SyncType> OnStart;
    public event Action<SyncType> OnCompletedOne;
    public event Action<SyncType, bool> OnFinished;
    public event Action<SyncType, WorkItem, Exception> OnError;

    public SyncManager(IEnumerable<ISync> syncs, EventManager eventManager)
    {
        this.syncs = syncs.Where(s => s != null).ToList();
        this.eventManager = eventManager;
    }

    /// <summary>The synchronisers of services this machine is signed in to.</summary>
    public IEnumerable<ISync> ActiveSynchronisers => syncs.Where(s => LoginManager.Instance?.HasLogin(s.SyncType) ?? true);

    public bool CanSync => ActiveSynchronisers.Any();

    /// <summary>How much of the running job is done, 0 to 1.</summary>
    public float Progress => running?.Progress ?? 0;

    /// <summary>The club of the login to the race website.</summary>
    public Guid ClubID => ActiveSynchronisers.FirstOrDefault(s => s.SyncType == SyncType.FPVTrackside)?.ClubID ?? Guid.Empty;

    /// <summary>Sends the event and its results to the service.</summary>
    public void SyncUp(SyncType syncType) => Run(syncType, (sync, set) => sync.SyncUp(set, workQueue, eventManager));

    /// <summary>Brings the event's newer records from the service into the local database.</summary>
    public void SyncDown(SyncType syncType) => Run(syncType, (sync, set) =>
        sync.SyncDownEvent(set, workQueue, new RemoteEventInfo { Source = syncType, ID = eventManager.EventId, Name = eventManager.Event.Name, Start = eventManager.Event.Start }));

    private void Run(SyncType syncType, Action<ISync, WorkSet> queue)
    {
        var sync = ActiveSynchronisers.FirstOrDefault(s => s.SyncType == syncType);
        if (sync == null) return;
        var set = new WorkSet();
        bool failed = false;
        set.OnCompleted += item => OnCompletedOne?.Invoke(syncType);
        set.OnError += (item, e) => { failed = true; OnError?.Invoke(syncType, item, e); };
        running = set;
        OnStart?.Invoke(syncType);
        workQueue.Enqueue("Preparing the " + syncType + " sync", () =>
        {
            // The items the synchroniser queues behind this one are the job; with none, there is
            // nothing to send. The finish is queued after them.
            Exception problem = null;
            try { queue(sync, set); }
            catch (Exception e) { problem = e; }
            if (problem == null && set.Progress >= 1) problem = new EmptyQueueException();
            if (problem != null)
            {
                failed = true;
                OnError?.Invoke(syncType, null, problem);
            }
            workQueue.Enqueue("Finishing the " + syncType + " sync", () => OnFinished?.Invoke(syncType, !failed));
        });
    }

    public void Dispose()
    {
        OnStart = null;
        OnCompletedOne = null;
        OnFinished = null;
        OnError = null;
    }
}
