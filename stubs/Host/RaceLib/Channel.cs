// Stand-in for the host program's RaceLib.Channel: the common 5.8 GHz video channels. Every
// channel is handed out as the one catalogue instance, so channels compare by reference.
using System.Security.Cryptography;
using System.Text;

namespace RaceLib
{
    public enum Band { Raceband, Fatshark, BoscamA, BoscamB, BoscamE }

    public class Channel
    {
        /// <summary>Two channels closer than this (in MHz) interfere.</summary>
        public const int InterferenceMHz = 25;

        private static readonly (Band Band, string Letter, int[] Frequencies)[] bands =
        {
            (Band.Raceband, "R", new[] { 5658, 5695, 5732, 5769, 5806, 5843, 5880, 5917 }),
            (Band.Fatshark, "F", new[] { 5740, 5760, 5780, 5800, 5820, 5840, 5860, 5880 }),
            (Band.BoscamA, "A", new[] { 5865, 5845, 5825, 5805, 5785, 5765, 5745, 5725 }),
            (Band.BoscamB, "B", new[] { 5733, 5752, 5771, 5790, 5809, 5828, 5847, 5866 }),
            (Band.BoscamE, "E", new[] { 5705, 5685, 5665, 5645, 5885, 5905, 5925, 5945 }),
        };

        public static readonly Channel[] AllChannels = bands
            .SelectMany(b => b.Frequencies.Select((f, i) => new Channel(b.Band, b.Letter, i + 1, f)))
            .ToArray();

        private readonly string letter;

        private Channel(Band band, string letter, int number, int frequency)
        {
            this.letter = letter;
            Band = band;
            Number = number;
            Frequency = frequency;
            // A stable ID, so saved events find the same channel again.
            ID = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("channel " + letter + number)));
        }

        public Guid ID { get; }
        public Band Band { get; }
        public int Number { get; }
        public int Frequency { get; }
        public string DisplayName => Band + " " + Number;
        public string UIDisplayName => GetBandChannelText() + " (" + Frequency + ")";

        public string GetBandChannelText() => letter + Number;

        public bool InterferesWith(Channel other) => other != null && Math.Abs(Frequency - other.Frequency) < InterferenceMHz;

        public static Channel Find(Guid id) => AllChannels.FirstOrDefault(c => c.ID == id);

        public override string ToString() => UIDisplayName;
    }
}
