/*
 * Reads the Library's live state for the settings page through reflection, with no compile-time
 * reference to the types it inspects. StaticField resolves a static member by type name through
 * HarmonyLib's AccessTools, and Prop then walks the members of the objects it returns. The config
 * readers look entries up by section and key. CustomBiomes merges the biome config registry with
 * pending segments. LoggedIssues scans the BepInEx log for this plugin's problems. Each reader
 * catches its own exceptions, so a missing type or renamed member gives null, an empty or partial
 * list, or, for the log, a one-line message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JALLETIX.Library;

namespace JALLETIX.Library
{
// The settings page's data layer: the Library's config file and the log scrape, via reflection.
internal static class JalletixSettingsData
{
    /// <summary>
    /// The eight built-in stop names, in the same order as DefaultLayout.
    /// </summary>
    public static readonly string[] NativeStops =
    {
        "Beach", "Tropics", "Roots", "Alpine", "Mesa", "Volcano", "Citadel", "Nadir"
    };

    /// <summary>
    /// One custom biome as the page lists it; SegmentIds holds the pending segment ids gathered
    /// under that biome by CustomBiomes.
    /// </summary>
    public sealed class Custom
    {
        public string Id;
        public string BiomeId;
        public string Name;
        public ConfigFile File;
        public readonly List<string> SegmentIds = new List<string>();
        /// <summary>
        /// True when the token equals Id or any entry of SegmentIds, ignoring case; a null Id only
        /// matches a null token.
        /// </summary>
        public bool Matches(string token)
        {
            return string.Equals(Id, token, StringComparison.OrdinalIgnoreCase)
                || SegmentIds.Any(x => string.Equals(x, token, StringComparison.OrdinalIgnoreCase));
        }
    }

    public const string Guid = PrireVel.PluginGuid;
    /// <summary>
    /// Used by LoggedIssues to find this plugin's lines by their source tag.
    /// </summary>
    public const string LogSource = PrireVel.PluginName;
    /// <summary>
    /// Split by Stops, this gives exactly NativeStops in order.
    /// </summary>
    public const string DefaultLayout = "Beach > Tropics > Roots > Alpine > Mesa > "
                                       + "Volcano > Citadel > Nadir";

    /// <summary>
    /// Fetched again on every read; null when the FileManager type or its Config member can't be
    /// resolved.
    /// </summary>
    public static ConfigFile Config =>
        StaticField("JALLETIX.Library.FileManager", "Config") as ConfigFile;

    // One entry, by section + key.
    public static ConfigEntryBase Entry(ConfigFile cfg, string section, string key)
    {
        // A linear scan over every key with ordinal, case-sensitive comparison; null for a null
        // file, no match, or an exception.
        if (cfg == null) return null;
        try
        {
            foreach (ConfigDefinition d in cfg.Keys)
                if (d.Section == section && d.Key == key) return cfg[d];
        }
        catch { }
        return null;
    }

    public static List<ConfigEntryBase> Section(ConfigFile cfg, string section)
    {
        var list = new List<ConfigEntryBase>();
        if (cfg == null) return list;
        try
        {
            // The keys are copied to a list first, so the loop runs over a snapshot of them.
            foreach (ConfigDefinition d in cfg.Keys.ToList())
                if (d.Section == section) list.Add(cfg[d]);
        }
        catch { }
        return list;
    }

    public static List<string> Sections(ConfigFile cfg)
    {
        var list = new List<string>();
        if (cfg == null) return list;
        // Each section name appears once, in the order first met among the keys.
        try { foreach (ConfigDefinition d in cfg.Keys.ToList()) if (!list.Contains(d.Section)) list.Add(d.Section); }
        catch { }
        return list;
    }

    // Every config-defined biome, named from its own config: CustomBiomeConfigRegistry.Configurations
    // is biome-id keyed; each file's "Biome" section carries the display name. Pending segments
    // outside the registered groups are gathered under their biome.
    public static List<Custom> CustomBiomes()
    {
        var list = new List<Custom>();
        // Biome id to its config-derived Custom; ordinal keys, so ids differing only in case stay
        // separate, and a later config with the same id replaces an earlier one.
        var named = new Dictionary<string, Custom>(StringComparer.Ordinal);
        try
        {
            if (StaticField("JALLETIX.Library.CustomBiomeConfigRegistry", "Configurations") is IDictionary cfgs)
                foreach (object kvp in cfgs.Values)
                {
                    // BiomeId is a wrapper whose Value holds the id; entries without a non-empty
                    // string there are skipped.
                    if (!(Prop(Prop(kvp, "BiomeId"), "Value") is string id) || id.Length == 0) continue;
                    var file = Prop(kvp, "File") as ConfigFile;
                    string name = Entry(file, "Biome", "Name") is ConfigEntryBase e ? e.BoxedValue as string : null;
                    named[id] = new Custom { BiomeId = id, Name = string.IsNullOrEmpty(name) ? id : name, File = file };
                }
        }
        catch { }
        // Segment ids already owned by a pending group; such segments get no row here.
        var registered = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (StaticField("JALLETIX.Library.SegmentRegistry", "PendingGroups") is IDictionary groups)
                foreach (object g in groups.Values)
                    if (Prop(g, "Prefixes") is IEnumerable prs)
                        foreach (object pr in prs)
                            if (Prop(pr, "Id") is string pid) registered.Add(pid);
        }
        catch { }
        try
        {
            if (StaticField("JALLETIX.Library.SegmentRegistry", "Pending") is IDictionary pend)
                foreach (object seg in pend.Values)
                {
                    string sid = Prop(seg, "Id") as string;
                    if (string.IsNullOrEmpty(sid) || registered.Contains(sid)) continue;
                    // A segment without a readable biome id forms a group of its own under its own
                    // id. Example: segments "a" and "b" both in biome "x" give one row with Id "x"
                    // and SegmentIds ["a", "b"].
                    string bid = (Prop(Prop(seg, "Biome"), "Id") as string) ?? sid;
                    named.TryGetValue(bid, out Custom known);
                    Custom r = list.FirstOrDefault(x => x.BiomeId == bid);
                    if (r == null)
                        list.Add(r = new Custom { Id = bid, BiomeId = bid,
                                                  Name = (known != null ? known.Name : null) ?? bid,
                                                  File = known != null ? known.File : null });
                    r.SegmentIds.Add(sid);
                }
        }
        catch { }
        // Configured biomes with no pending segments are still listed, unless their id is one of
        // the registered group prefixes.
        foreach (Custom x in named.Values)
            if (!list.Any(r => r.BiomeId == x.BiomeId) && !registered.Contains(x.BiomeId))
                list.Add(new Custom { Id = x.BiomeId, BiomeId = x.BiomeId, Name = x.Name, File = x.File });
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    // Every CustomBiomeConfig registered this session, with the matching biome's
    // display name from its own config.
    public static List<Custom> CustomConfigs()
    {
        var list = new List<Custom>();
        try
        {
            if (StaticField("JALLETIX.Library.CustomBiomeConfigRegistry", "Configurations") is IDictionary cfgs)
                foreach (object kvp in cfgs.Values)
                {
                    string id = Prop(Prop(kvp, "BiomeId"), "Value") as string;
                    var file = Prop(kvp, "File") as ConfigFile;
                    // A config without a file is skipped here. No segments are merged in, so
                    // SegmentIds stays empty and Matches compares against Id alone.
                    if (string.IsNullOrEmpty(id) || file == null) continue;
                    string name = Entry(file, "Biome", "Name") is ConfigEntryBase e ? e.BoxedValue as string : null;
                    list.Add(new Custom { Id = id, BiomeId = id, Name = string.IsNullOrEmpty(name) ? id : name, File = file });
                }
        }
        catch { }
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    // The asset files the launch bundle-load retained (BiomeRegistration.RetainedFiles).
    public static List<string> BundleFiles()
    {
        var list = new List<string>();
        try
        {
            if (StaticField("JALLETIX.Library.BiomeRegistration", "RetainedFiles") is IEnumerable files)
                foreach (object f in files)
                    if (Prop(f, "Path") is string p && !string.IsNullOrEmpty(p)) list.Add(p);
        }
        catch { }
        return list;
    }

    // The Library's version.
    public static string Version() => PrireVel.PluginVersion;

    // A layout string as trimmed stop/segment names.
    public static List<string> Stops(string layout)
    {
        // Empty pieces are dropped. Example: "Beach > > Roots " gives ["Beach", "Roots"]; null
        // gives an empty list.
        return (layout ?? "").Split('>').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    // Recent entries the log holds for this plugin: any Error/Warning level, plus
    // the per-bundle results the level never flags, unless accepted.
    // A rescan's repeats refresh their entry's recency.
    public static List<string> LoggedIssues(int max)
    {
        var recent = new List<string>();
        try
        {
            string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            if (!File.Exists(path)) return recent;
            string text;
            // These share flags let the file open even while another handle has it open for
            // writing or deletion.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs)) text = sr.ReadToEnd();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // Expects "[Level :AF.JALLETIX.Library] body". srcEnd points at the colon, so "[Warning
                // :AF.JALLETIX.Library] x" yields level "Warning" and body "x".
                int srcEnd = line.IndexOf(":" + LogSource + "]", StringComparison.Ordinal);
                // Lines without this plugin's source tag, such as continuation lines of a
                // multi-line message, are skipped.
                if (srcEnd < 0 || !line.StartsWith("[")) continue;
                string level = line.Substring(1, srcEnd - 1).Trim();
                // Skips past the colon, the source name and the closing bracket, which are
                // LogSource.Length + 2 characters.
                string body = line.Substring(srcEnd + LogSource.Length + 2).Trim();
                bool issue = level == "Error" || level == "Warning" || level == "Fatal";
                // Lines at other levels still count when they report a bundle result whose outcome
                // isn't accepted.
                if (!issue && body.Contains("bundle-result") && !body.Contains("outcome=accepted"))
                    issue = true;
                if (!issue || body.Length == 0) continue;
                // Warning lines get "Warning: ", Info and Message lines get no prefix, and every
                // other level, including Error, Fatal or Debug, gets "Error: ".
                string prefix = level == "Warning" ? "Warning: "
                              : level == "Info" || level == "Message" ? "" : "Error: ";
                string entry = prefix + body;
                // Removing before adding moves a repeated entry to the end, so the list holds
                // distinct entries ordered by their last occurrence.
                recent.Remove(entry);
                recent.Add(entry);           // most recent at the end
            }
        }
        catch (Exception e) { recent.Add("(Couldn't read the log: " + e.Message + ")"); }
        // Keeps the newest max entries. Example: 12 entries with max 10 drops the first 2; max 0
        // leaves the list empty.
        if (recent.Count > max) recent.RemoveRange(0, recent.Count - max);
        return recent;
    }

    /// <summary>
    /// Tries a static field first, then a static property of that name; null when the type or
    /// member is absent or the read throws.
    /// </summary>
    private static object StaticField(string type, string field)
    {
        try
        {
            Type t = AccessTools.TypeByName(type);
            if (t == null) return null;
            FieldInfo f = AccessTools.Field(t, field);
            if (f != null) return f.GetValue(null);
            PropertyInfo p = AccessTools.Property(t, field);
            return p != null ? p.GetValue(null) : null;
        }
        catch { return null; }
    }

    // Property or field by name (reflection), null-safe.
    public static object Prop(object o, string name)
    {
        if (o == null) return null;
        try
        {
            // Property first, then field, the opposite of StaticField's order; any reflection
            // failure gives null.
            PropertyInfo p = AccessTools.Property(o.GetType(), name);
            if (p != null) return p.GetValue(o);
            FieldInfo f = AccessTools.Field(o.GetType(), name);
            return f != null ? f.GetValue(o) : null;
        }
        catch { return null; }
    }
}
}
