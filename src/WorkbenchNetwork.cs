/*
 * Shares crafting station positions from the server so connected workbenches can widen building
 * ranges. On the server, Tick scans world objects every two seconds and packs each station's
 * prefab name and X/Z position. It sends that snapshot to clients only when its bytes change, and
 * clients accept it through the registered RPC. Both sides build a StationGraph lazily from the
 * node list, and the Harmony patches read its per-node radius and build permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GearAndStorage.Core;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage;

internal static class WorkbenchNetwork {
  private const string RpcName = "GearAndStorage.Stations";
  private static ConfigEntry<bool> enabled;
  private static ConfigEntry<float> basic, expanded;
  /// <summary>
  /// Maps each prefab hash to its prefab name for every prefab with a CraftingStation; it is filled
  /// once, when the scene is first available.
  /// </summary>
  private static readonly Dictionary<int, string> stationPrefabs = new();
  /// <summary>
  /// Maps a station's m_name to its prefab name, so HaveBuildStationInRange can translate the name
  /// it is asked about.
  /// </summary>
  private static readonly Dictionary<string, string> stationNames = new();
  private static StationNode[] nodes = Array.Empty<StationNode>();
  private static StationGraph graph;
  private static byte[] previous;
  private static float nextScan;

  internal static void Initialize(ConfigFile config) {
    enabled = config.Bind("Workstations", "SharedBuildArea", false, "Share building station requirements through connected workbenches. A new workbench centre must be inside another workbench radius. Crafting, repair and upgrade levels remain local.");
    basic = config.Bind("Workstations", "BaseBuildRange", 20f, new ConfigDescription("Building radius in metres for standalone stations when SharedBuildArea is enabled.", new AcceptableValueRange<float>(5, 100)));
    expanded = config.Bind("Workstations", "ConnectedBuildRange", 40f, new ConfigDescription("Workbench radius after a stonecutter is connected. Cannot effectively be smaller than BaseBuildRange.", new AcceptableValueRange<float>(5, 100)));
  }

  internal static void Invalidate() {
    // Zeroing nextScan makes the next server Tick rescan at once instead of waiting up to two
    // seconds.
    graph = null; nextScan = 0;
  }

  internal static void Reset() {
    nodes = Array.Empty<StationNode>(); previous = null; stationPrefabs.Clear(); stationNames.Clear(); Invalidate();
  }

  private static void DiscoverPrefabs() {
    if (stationPrefabs.Count > 0 || ZNetScene.instance == null) return;
    foreach (var prefab in ZNetScene.instance.m_namedPrefabs) {
      var station = prefab.Value.GetComponent<CraftingStation>();
      if (station == null) continue;
      stationPrefabs[prefab.Key] = prefab.Value.name;
      stationNames[station.m_name] = prefab.Value.name;
    }
  }

  /// <summary>
  /// Built on demand and dropped whenever nodes change; the connected radius passed in is never
  /// below the base one.
  /// </summary>
  private static StationGraph Graph() => graph ?? (graph = new StationGraph(nodes, basic.Value, Math.Max(basic.Value, expanded.Value)));

  private static ZPackage Package() {
    var package = new ZPackage();
    package.Write(nodes.Length);
    foreach (var node in nodes) { package.Write(node.Type); package.Write(node.X); package.Write(node.Z); }
    return package;
  }

  internal static void Tick() {
    if (!ServerSettings.IsServer || ZDOMan.instance == null || ZNetScene.instance == null || Time.realtimeSinceStartup < nextScan) return;
    nextScan = Time.realtimeSinceStartup + 2f;
    DiscoverPrefabs();
    var discovered = new List<StationNode>();
    if (enabled.Value) {
      foreach (var zdo in ZDOMan.instance.m_objectsByID.Values) {
        // With the feature off, the list stays empty, and the resulting empty snapshot clears the
        // clients' nodes.
        if (!stationPrefabs.TryGetValue(zdo.GetPrefab(), out var type)) continue;
        var position = zdo.GetPosition();
        discovered.Add(new StationNode { Type = type, X = position.x, Z = position.z });
      }
    }
    nodes = discovered.ToArray();
    var package = Package();
    var snapshot = package.GetArray();
    // An unchanged snapshot is neither re-sent nor allowed to drop the cached graph.
    if (previous != null && previous.SequenceEqual(snapshot)) return;
    previous = snapshot;
    graph = null;
    foreach (var peer in ServerSettings.Clients()) peer.m_rpc.Invoke(RpcName, package);
  }

  /// <summary>
  /// Forces a fresh scan, then sends the current list straight to one peer even if it matches the
  /// previous snapshot.
  /// </summary>
  internal static void Send(ZRpc rpc) { nextScan = 0; Tick(); rpc.Invoke(RpcName, Package()); }

  internal static void Register(ZRpc rpc) => rpc.Register<ZPackage>(RpcName, (sender, pkg) => {
    if (!ServerSettings.FromServer(sender)) return;
    try {
      var count = pkg.ReadInt();
      // Any invalid count, coordinate or read error aborts the whole snapshot, and the previous
      // nodes stay in use.
      if (count < 0 || count > 100000) throw new Exception("Invalid station count");
      var snapshot = new StationNode[count];
      for (var index = 0; index < count; index++) {
        var type = pkg.ReadString();
        var x = pkg.ReadSingle();
        var z = pkg.ReadSingle();
        if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(z) || float.IsInfinity(z)) throw new Exception("Invalid station coordinates");
        snapshot[index] = new() { Type = type, X = x, Z = z };
      }
      nodes = snapshot; graph = null;
    } catch (Exception error) { Plugin.Log.LogWarning($"Invalid station snapshot: {error.Message}"); }
  });

  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetStationBuildRange))]
  private static class BuildRange {
    private static void Postfix(CraftingStation __instance, ref float __result) {
      if (!enabled.Value) return;
      __result = Radius(__instance);
      // The area marker circle is kept at the same radius as the build range.
      if (__instance.m_areaMarkerCircle != null) __instance.m_areaMarkerCircle.m_radius = __result;
    }
  }

  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.ShowAreaMarker))]
  private static class Marker { private static void Prefix(CraftingStation __instance) { if (enabled.Value) __instance.GetStationBuildRange(); } }

  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange))]
  private static class BuildPermission {
    private static void Postfix(string name, Vector3 point, ref CraftingStation __result) {
      // Only steps in when the game found no station; the graph then decides whether the point is
      // allowed for this station type.
      if (__result != null || !enabled.Value) return;
      DiscoverPrefabs();
      if (!stationNames.TryGetValue(name, out var type) || !Graph().Allows(type, point.x, point.z)) return;
      foreach (var station in CraftingStation.m_allStations) {
        // The first workbench whose own radius covers the point on the X/Z plane is returned as
        // the station in range.
        if (station == null || !station.gameObject.name.StartsWith("piece_workbench", StringComparison.Ordinal)) continue;
        var position = station.transform.position;
        float dx = position.x - point.x;
        float dz = position.z - point.z;
        float range = Radius(station);
        if (dx * dx + dz * dz <= range * range) { __result = station; return; }
      }
    }
  }

  private static float Radius(CraftingStation station) {
    DiscoverPrefabs();
    var currentGraph = Graph();
    var position = station.transform.position;
    // Matches a live station to its node by prefab name and an X/Z distance under 0.05 on each
    // axis; unmatched stations get the base range.
    var type = station.gameObject.name.Replace("(Clone)", "");
    for (var index = 0; index < nodes.Length; index++)
      if (nodes[index].Type == type && Math.Abs(nodes[index].X - position.x) < 0.05f && Math.Abs(nodes[index].Z - position.z) < 0.05f) return currentGraph.Radius[index];
    return basic.Value;
  }
}
