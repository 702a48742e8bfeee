/*
 * Keeps an event's stages in one JSON file, finding the folder through a callback on every call so
 * it follows whichever event is open. Each public call takes one lock and reads the whole file.
 * Calls that change the list do so in memory and rewrite the file through a temp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Melraren.Seeder;

/**
 * The stages file, atomically written beside the event. Reads fall back on
 * the older StagePlans.json or Brackets.json when there is no file of
 * stages yet, and the first save after that writes SeederPlan.json and
 * leaves the old ones alone.
 */
public class StageStore
{
    public const string FileName = "SeederPlan.json";

    private static readonly string[] LegacyFileNames = { "StagePlans.json", "Brackets.json" };

    private readonly Func<string> eventDirectory;
    /// <summary>
    /// Covers each read-modify-write, so two callers in this process cannot read the same list and
    /// lose one change; it does nothing across processes.
    /// </summary>
    private readonly object sync = new object();

    private class FileShape
    {
        [JsonProperty("version")]
        public int Version { get; set; } = 1;

        [JsonProperty("stages")]
        public List<StageRecord> Stages { get; set; } = new List<StageRecord>();

        [JsonProperty("brackets")]
        public List<StageRecord> Legacy
        {
            set { if (value != null) Stages.AddRange(value); }
        }
    }

    public StageStore(Func<string> eventDirectory)
    {
        this.eventDirectory = eventDirectory;
    }

    private string Path()
    {
        string dir = eventDirectory();
        if (string.IsNullOrEmpty(dir))
            throw new InvalidOperationException("no event is open");
        return System.IO.Path.Combine(dir, FileName);
    }

    public List<StageRecord> All()
    {
        lock (sync)
            return Read().Stages;
    }

    public StageRecord Get(int id)
    {
        return All().FirstOrDefault(b => b.Id == id);
    }

    public StageRecord Add(StageRecord record)
    {
        lock (sync)
        {
            FileShape file = Read();
            // Takes one past the highest id: deleting 2 from 1,2,3 still gives 4, but deleting 3
            // then adding gives 3 again.
            record.Id = file.Stages.Count == 0 ? 1 : file.Stages.Max(b => b.Id) + 1;
            record.Created = record.Updated = DateTime.Now;
            file.Stages.Add(record);
            Write(file);
            return record;
        }
    }

    public void Save(StageRecord record)
    {
        lock (sync)
        {
            FileShape file = Read();
            int at = file.Stages.FindIndex(b => b.Id == record.Id);
            // Save never inserts, so a stage deleted since it was loaded raises here instead of
            // coming back.
            if (at < 0)
                throw new InvalidOperationException("stage " + record.Id + " no longer exists");
            record.Updated = DateTime.Now;
            file.Stages[at] = record;
            Write(file);
        }
    }

    public bool Delete(int id)
    {
        lock (sync)
        {
            FileShape file = Read();
            int removed = file.Stages.RemoveAll(b => b.Id == id);
            // Writes nothing when no id matched, so a failed delete leaves any legacy file
            // unmigrated.
            if (removed > 0)
                Write(file);
            return removed > 0;
        }
    }

    private FileShape Read()
    {
        string path = Path();
        if (!File.Exists(path))
        {
            string dir = System.IO.Path.GetDirectoryName(path);
            path = LegacyFileNames.Select(n => System.IO.Path.Combine(dir, n)).FirstOrDefault(File.Exists);
            if (path == null)
                return new FileShape();
        }

        return JsonConvert.DeserializeObject<FileShape>(File.ReadAllText(path)) ?? new FileShape();
    }

    private void Write(FileShape file)
    {
        string path = Path();
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        string tmp = path + ".tmp";
        // Swapping in a finished temp file keeps the old file whole if writing fails; Replace
        // needs an existing target, so the first save moves instead.
        File.WriteAllText(tmp, JsonConvert.SerializeObject(file, Formatting.Indented));
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }
}
