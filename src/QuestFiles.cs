/*
 * Loads quest definitions from JSON files in one folder. Parse deserializes a single file with
 * type names disabled and a depth limit, fills in defaults and throws InvalidDataException at the
 * first invalid quest. Load reads quest*.json files in name order, drops a whole file with a
 * warning if it fails, and keeps the first quest for each ID across files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GearAndStorage.Core;
using Newtonsoft.Json;

namespace GearAndStorage;
internal static class QuestFiles
{
  internal static readonly JsonSerializerSettings Json = new() { TypeNameHandling = TypeNameHandling.None, MaxDepth = 32 };
  internal static QuestList Parse(string json)
  {
    var list = JsonConvert.DeserializeObject<QuestList>(json, Json);
    // A missing list or one with more than 10000 quests rejects the whole file.
    if(list?.Quests == null || list.Quests.Count > 10000) throw new InvalidDataException("Invalid quest list");
    var ids = new HashSet<string>(StringComparer.Ordinal);
    foreach(var q in list.Quests)
    {
      // IDs must be non-blank and unique within the file, compared case-sensitively.
      if(q == null || string.IsNullOrWhiteSpace(q.ID) || !ids.Add(q.ID)) throw new InvalidDataException("Missing/duplicate quest ID");
      // Null lists become empty, so the checks below and the callers never see null.
      q.KillReqs ??= new(); q.GatherReqs ??= new(); q.RewardItems ??= new(); q.SkillRewards ??= new();
      // The cap of 100 applies to all four lists combined.
      if(q.KillReqs.Count + q.GatherReqs.Count + q.RewardItems.Count + q.SkillRewards.Count > 100) throw new InvalidDataException("Too many objectives/rewards: " + q.ID);
      foreach(var g in q.KillReqs.Concat(q.GatherReqs)) if(g == null || string.IsNullOrWhiteSpace(g.Prefab) || g.Amount <= 0 || g.Amount > 1000000) throw new InvalidDataException("Invalid objective: " + q.ID);
      // Prefabs are compared ignoring case within each list, but the same prefab may appear in
      // both the kill and the gather list.
      if(q.KillReqs.Select(o=>o.Prefab).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=q.KillReqs.Count || q.GatherReqs.Select(o=>o.Prefab).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=q.GatherReqs.Count) throw new InvalidDataException("Duplicate objective: " + q.ID);
      foreach (var r in q.RewardItems) if (r == null || string.IsNullOrWhiteSpace(r.Prefab) || r.Amount <= 0 || r.Amount > 100000) throw new InvalidDataException("Invalid reward: " + q.ID);
      // Skill amounts have to be finite and positive.
      foreach (var s in q.SkillRewards) if (s == null || string.IsNullOrWhiteSpace(s.Skill) || float.IsNaN(s.Amount) || float.IsInfinity(s.Amount) || s.Amount <= 0) throw new InvalidDataException("Invalid skill reward: " + q.ID);
      q.Title = string.IsNullOrWhiteSpace(q.Title) ? q.ID : q.Title;
    }
    return list;
  }
  internal static QuestList Load(string folder, Action<string> warn)
  {
    var all = new QuestList();
    var ids = new HashSet<string>(StringComparer.Ordinal);
    if (!Directory.Exists(folder)) return all;
    // Ordinal order makes it deterministic which copy wins, with "quest10" sorting before
    // "quest2".
    foreach (var file in Directory.GetFiles(folder, "quest*.json").OrderBy(f => f, StringComparer.Ordinal))
    {
      try
      {
        foreach (var q in Parse(File.ReadAllText(file)).Quests)
        {
          // Duplicates within a file already throw in Parse, so only later files lose here.
          if (!ids.Add(q.ID)) warn("Duplicate quest ID ignored: " + q.ID + " in " + Path.GetFileName(file));
          else { q.SourceFile = Path.GetFileNameWithoutExtension(file); all.Quests.Add(q); }
        }
      }
      catch (Exception e) { warn(Path.GetFileName(file) + ": " + e.Message); }
    }
    return all;
  }
}
