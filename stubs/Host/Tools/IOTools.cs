// Stand-in for the host program's Tools.IOTools and Tools.Maths text helpers.
using System.Text.RegularExpressions;

namespace Tools
{
    public static class IOTools
    {
        /// <summary>The file's full path in the process's working directory.</summary>
        public static string ResolveFromWorkingDirectory(string fileName) =>
            Path.Combine(Directory.GetCurrentDirectory(), fileName);
    }

    public static class Maths
    {
        /// <summary>"PreRaceScene" gives "Pre Race Scene"; a run of capitals stays together ("RSSIAnalyser" gives "RSSI Analyser").</summary>
        public static string CamelCaseToHuman(this string s) =>
            s == null ? null : Regex.Replace(s, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    }
}
