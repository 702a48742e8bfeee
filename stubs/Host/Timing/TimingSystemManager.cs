// Stand-in for the host program's Timing namespace: the timing systems a race is timed with.
// No hardware is attached here; the one system is manual (laps entered by hand or over HTTP).
namespace Timing
{
    public enum TimingSystemType { Manual, Video }

    public interface ITimingSystem
    {
        TimingSystemType Type { get; }
        bool Connected { get; }
    }

    public class ManualTimingSystem : ITimingSystem
    {
        public TimingSystemType Type => TimingSystemType.Manual;
        public bool Connected => true;
        public override string ToString() => "Manual timing";
    }

    public class TimingSystemManager
    {
        private readonly List<ITimingSystem> systems = new List<ITimingSystem> { new ManualTimingSystem() };

        public IEnumerable<ITimingSystem> AllSystems => systems;
    }
}
