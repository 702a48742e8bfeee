// Stand-in for the host program's Tools work queues: a WorkQueue runs its items one after another,
// in the order queued, on its own thread; a WorkSet groups items and hears how they went.
using System.Collections.Concurrent;

namespace Tools
{
    public class WorkItem
    {
        public string Label { get; }
        public Action Action { get; }
        public WorkSet WorkSet { get; }

        public WorkItem(string label, Action action, WorkSet workSet)
        {
            Label = label;
            Action = action;
            WorkSet = workSet;
        }

        public override string ToString() => Label;
    }

    public class WorkSet
    {
        private int queued, done;

        public event Action<WorkItem, Exception> OnError;
        public event Action<WorkItem> OnCompleted;

        /// <summary>The share of the set's items done, 0 to 1.</summary>
        public float Progress => queued == 0 ? 1 : (float)done / queued;

        internal void Queued() => Interlocked.Increment(ref queued);

        internal void Ran(WorkItem item, Exception error)
        {
            Interlocked.Increment(ref done);
            if (error != null) OnError?.Invoke(item, error);
            else OnCompleted?.Invoke(item);
        }
    }

    public class WorkQueue
    {
        private readonly BlockingCollection<WorkItem> items = new BlockingCollection<WorkItem>();

        /// <summary>The label of the item running now; null when idle.</summary>
        public string Current { get; private set; }
        public int Pending => items.Count;

        public WorkQueue(string name = "Work queue")
        {
            new Thread(Run) { IsBackground = true, Name = name }.Start();
        }

        public void Enqueue(string label, Action work) => Enqueue(null, label, work);

        /// <summary>Queues an item of the set; an exception it throws goes to the set's OnError.</summary>
        public void Enqueue(WorkSet workSet, string label, Action work)
        {
            workSet?.Queued();
            items.Add(new WorkItem(label, work, workSet));
        }

        private void Run()
        {
            foreach (var item in items.GetConsumingEnumerable())
            {
                Current = item.Label;
                Exception error = null;
                try { item.Action(); }
                catch (Exception e)
                {
                    error = e;
                    if (item.WorkSet == null) Logger.Sync.LogException(this, e);
                }
                Current = null;
                item.WorkSet?.Ran(item, error);
            }
        }
    }
}
