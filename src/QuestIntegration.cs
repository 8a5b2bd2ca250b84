/*
 * Routes creature kill credit for quests across a multiplayer session, and exposes read-only quest
 * state and a kill-resolution hook to other code. A Harmony prefix on Character.OnDeath runs on
 * the machine that owns the victim. The server handles that kill directly, while a client sends
 * the victim, attacker and prefab to the server. In Relay the server checks ownership and prefab,
 * ignores victims it has already handled, and lets ResolveKill subscribers redirect or suppress
 * the credit. It then credits locally or sends an RPC to the right peer. The server also rescans
 * the quest folder every five seconds and pushes the serialized catalog to clients, which replace
 * their definitions when it arrives, and QuestPreferences keeps a local auto-accept setting in its
 * own config file.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage;

// Stable additive API for Quester. It deliberately exposes only read-only
// state and an explicit kill credit extension point; no reflection and no
// direct mutation of this mod's private progress.
public static class QuestIntegration
{
    /// <summary>
    /// Result returned by a ResolveKill subscriber. QuestID and AttemptID scope the credit: Credit
    /// applies it only while that same quest and attempt are active on the receiving side. Suppress
    /// drops the kill entirely. A RecipientPlayerID of zero sends the credit to the killer.
    /// CreditKiller also gives the killer a plain kill credit when the recipient is someone else.
    /// </summary>
    public sealed class KillCredit
    {
        public string QuestID, AttemptID, Prefab;
        public long RecipientPlayerID;
        public bool CreditKiller;
        public bool Suppress;
    }

    /// <summary>
    /// Null when quests are disabled or no book is loaded, so AttemptID and Count then report null
    /// and zero instead of reading the book.
    /// </summary>
    public static Core.QuestDefinition Active =>
        QuestSystem.Enabled?.Value == true ? QuestSystem.Book?.Active : null;

    public static bool IsLoaded => QuestSystem.Book != null;
    public static string AttemptID =>
        Active == null ? null : QuestSystem.Book.Progress.ActiveAttemptID;

    /// <summary>
    /// Passes false for objectives listed in GatherReqs and true for every other objective.
    /// </summary>
    public static int Count(Core.QuestObjective objective) =>
        Active == null ? 0 : QuestSystem.Book.Count(Active, objective, !Active.GatherReqs.Contains(objective));

    /// <summary>
    /// Subscribers are asked in registration order, and the first non-null result decides how the
    /// kill is credited; if all return null, the default attacker credit applies.
    /// </summary>
    public static event Func<ZDO, ZDOID, KillCredit> ResolveKill;

    internal static KillCredit Resolve(ZDO victim, ZDOID attacker)
    {
        if (ResolveKill == null) return null;
        // Calls each subscriber separately instead of invoking the multicast delegate, which would
        // yield only the last result and stop at the first exception.
        foreach (var resolver in ResolveKill.GetInvocationList())
            try
            {
                var credit = ((Func<ZDO, ZDOID, KillCredit>)resolver)(victim, attacker);
                if (credit != null) return credit;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Quest kill extension: " + e);
                // A throwing subscriber suppresses the kill instead of falling back to the default
                // credit, and later subscribers are not asked.
                return new KillCredit { Suppress = true };
            }
        return null;
    }

    internal static void Credit(KillCredit credit)
    {
        // Drops the credit unless the active quest ID and attempt ID both equal the ones carried
        // by the credit.
        if (credit.Suppress ||
            (Active?.ID != credit.QuestID || AttemptID != credit.AttemptID)) return;
        QuestSystem.Credit(credit.Prefab, 1, true);
    }
}

internal static class QuestNetwork
{
    /// <summary>
    /// RPC names; the scoped credit RPC name is written inline in Register and SendScoped.
    /// </summary>
    private const string Catalog = "GearAndStorage.Quests";
    private const string Kill = "GearAndStorage.QuestKill";
    private const string Credit = "GearAndStorage.QuestCredit";

    /// <summary>
    /// catalog is the last serialized quest list sent to clients, and stamp is the folder
    /// fingerprint it was built from; a null stamp makes the next scan reload.
    /// </summary>
    private static string catalog = "{\"Quests\":[]}", stamp;
    private static float nextScan;
    /// <summary>
    /// Victim ZDO IDs already handled, so a repeated death report for the same victim is processed
    /// only once; cleared only by Reset.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<ZDOID> kills = new();

    internal static void Reset()
    {
        stamp = null;
        nextScan = 0;
        catalog = "{\"Quests\":[]}";
        kills.Clear();
        QuestSystem.Reset();
    }

    // Reload quest files on change and advertise them to connected peers.
    internal static void Tick()
    {
        // Only the server scans, at most once every five real-time seconds unless Send or Reset
        // clears nextScan.
        if (!ServerSettings.IsServer || Time.realtimeSinceStartup < nextScan) return;
        nextScan = Time.realtimeSinceStartup + 5;
        try
        {
            // Fingerprint of the folder: each quest*.json path in ordinal order, followed by its
            // write-time ticks and length, joined by '|'. Any added, removed, edited or resized
            // file changes it, and a missing folder gives the constant "missing".
            string meta = System.IO.Directory.Exists(QuestSystem.Folder)
                ? string.Join("|", System.IO.Directory.GetFiles(QuestSystem.Folder, "quest*.json")
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => f + System.IO.File.GetLastWriteTimeUtc(f).Ticks +
                        new System.IO.FileInfo(f).Length))
                : "missing";
            if (meta == stamp) return;
            // The stamp is stored before loading, so a folder state that fails to load is not
            // retried until the files change again.
            stamp = meta;
            var loaded = QuestFiles.Load(QuestSystem.Folder,
                s => Plugin.Log.LogWarning(s));
            // Clients receive the list as re-serialized by the server, not the raw files.
            catalog = Newtonsoft.Json.JsonConvert.SerializeObject(
                loaded, QuestFiles.Json);
            QuestSystem.SetDefinitions(loaded);
            Plugin.Log.LogInfo("Loaded " + loaded.Quests.Count +
                " GearAndStorage quests from " + QuestSystem.Folder);
            // Pushes to all connected clients only when the fingerprint changed; otherwise a
            // client gets the catalog through Send.
            foreach (var peer in ServerSettings.Clients())
                peer.m_rpc.Invoke(Catalog, catalog);
        }
        catch (Exception e) { Plugin.Log.LogError("Quest catalog: " + e.Message); }
    }

    /// <summary>
    /// Clears the scan timer so the folder is checked right away, then sends the current catalog to
    /// this connection even if nothing changed.
    /// </summary>
    internal static void Send(ZRpc rpc)
    {
        nextScan = 0;
        Tick();
        rpc.Invoke(Catalog, catalog);
    }

    internal static void Register(ZRpc rpc)
    {
        // Accepted only from the server, and routed through QuestIntegration.Credit so it counts
        // only while the quest and attempt still match.
        rpc.Register<ZPackage>("GearAndStorage.ScopedQuestCredit", (sender, pkg) =>
        {
            if (!ServerSettings.FromServer(sender)) return;
            try { QuestIntegration.Credit(new QuestIntegration.KillCredit
                { QuestID = pkg.ReadString(), AttemptID = pkg.ReadString(),
                  Prefab = pkg.ReadString() }); }
            catch (Exception e) { Plugin.Log.LogWarning("Scoped quest credit: " + e.Message); }
        });
        rpc.Register<string>(Catalog, (sender, json) =>
        {
            if (!ServerSettings.FromServer(sender)) return;
            try
            {
                // A catalog over four million characters is rejected, and the current definitions
                // stay in place.
                if (json.Length > 4000000)
                    throw new System.IO.InvalidDataException("Quest catalog too large");
                QuestSystem.SetDefinitions(QuestFiles.Parse(json));
            }
            catch (Exception e) { Plugin.Log.LogError("Server quest catalog rejected: " + e.Message); }
        });
        rpc.Register<ZPackage>(Kill, (sender, pkg) =>
        {
            // Kill reports are handled only on the server and only from a known, ready peer, whose
            // UID is passed as the expected owner of the victim.
            if (!ServerSettings.IsServer) return;
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.IsReady()) return;
            try { Relay(pkg.ReadZDOID(), pkg.ReadZDOID(), pkg.ReadString(), peer.m_uid); }
            catch (Exception e) { Plugin.Log.LogWarning("Quest kill packet: " + e.Message); }
        });
        rpc.Register<string>(Credit, (sender, prefab) =>
        {
            if (ServerSettings.FromServer(sender)) QuestSystem.Credit(prefab, 1, true);
        });
    }

    // If the local player is the attacker, credit it here; otherwise
    // forward the credit to the attacker's peer.
    private static void Relay(ZDOID victim, ZDOID attacker, string prefab, long owner)
    {
        // The victim must still exist, be owned by the reporting peer and match the reported
        // prefab's stable hash. A report failing these checks is not recorded, so it does not
        // block a later valid one.
        if (!QuestSystem.Enabled.Value || kills.Contains(victim)) return;
        var victimZdo = ZDOMan.instance.GetZDO(victim);
        if (victimZdo == null || victimZdo.GetOwner() != owner ||
            victimZdo.GetPrefab() != prefab.GetStableHashCode()) return;
        // Recorded before resolving, so a suppressed or redirected kill is not processed again
        // either.
        kills.Add(victim);
        var custom = QuestIntegration.Resolve(victimZdo, attacker);
        if (custom != null)
        {
            if (custom.Suppress) return;
            // The killer's player ID is read from the attacker's character ZDO, or zero if that
            // ZDO is not found.
            long killer = ZDOMan.instance.GetZDO(attacker)
                ?.GetLong(ZDOVars.s_playerID, 0) ?? 0;
            // Example: a subscriber returns RecipientPlayerID 42 and CreditKiller true for a kill
            // by player 7. The scoped credit goes to 42 and a plain credit for custom.Prefab goes
            // to 7. With RecipientPlayerID 0, only player 7 gets the scoped credit.
            long recipient = custom.RecipientPlayerID != 0
                ? custom.RecipientPlayerID : killer;
            SendScoped(recipient, custom);
            if (custom.CreditKiller && killer != 0 && killer != recipient)
                SendBasic(killer, custom.Prefab);
            return;
        }
        // Default path: the server's own player is credited directly. Otherwise the client whose
        // character ZDO is the attacker gets a Credit RPC, and nothing is sent if no client
        // matches.
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == attacker)
        {
            QuestSystem.Credit(prefab, 1, true);
            return;
        }
        var peer = ServerSettings.Clients().FirstOrDefault(p => p.m_characterID == attacker);
        peer?.m_rpc.Invoke(Credit, prefab);
    }

    /// <summary>
    /// Finds the connected client whose character ZDO carries the given player ID, or null if none
    /// does.
    /// </summary>
    private static ZNetPeer Peer(long playerID) =>
        ServerSettings.Clients().FirstOrDefault(p =>
            { var z = ZDOMan.instance.GetZDO(p.m_characterID);
              return z != null && z.GetLong(ZDOVars.s_playerID, 0) == playerID; });

    private static void SendScoped(long playerID, QuestIntegration.KillCredit credit)
    {
        if (playerID == 0) return;
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerID)
        { QuestIntegration.Credit(credit); return; }
        var peer = Peer(playerID);
        if (peer == null) return;
        var pkg = new ZPackage();
        pkg.Write(credit.QuestID ?? ""); pkg.Write(credit.AttemptID ?? ""); pkg.Write(credit.Prefab);
        peer.m_rpc.Invoke("GearAndStorage.ScopedQuestCredit", pkg);
    }

    private static void SendBasic(long playerID, string prefab)
    {
        if (playerID == 0) return;
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerID)
        { QuestSystem.Credit(prefab, 1, true); return; }
        Peer(playerID)?.m_rpc.Invoke(Credit, prefab);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    private static class Death
    {
        private static void Prefix(Character __instance)
        {
            // Only non-player characters, and only on the instance that owns the victim, so the
            // death is reported from one machine.
            if (!QuestSystem.Enabled.Value || __instance is Player ||
                __instance.m_nview == null || !__instance.m_nview.IsValid() ||
                !__instance.m_nview.IsOwner()) return;
            // Kills whose last hit did not come from a player are not reported.
            var attacker = __instance.m_lastHit?.GetAttacker() as Player;
            if (attacker == null) return;
            var victim = __instance.m_nview.GetZDO();
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            // The server skips the network hop and relays with its own UID as owner; clients send
            // to the server, which checks ownership against the sending peer.
            if (ServerSettings.IsServer)
                Relay(victim.m_uid, attacker.GetZDOID(), prefab, ZNet.GetUID());
            else
            {
                var pkg = new ZPackage();
                pkg.Write(victim.m_uid); pkg.Write(attacker.GetZDOID()); pkg.Write(prefab);
                ZNet.instance.GetServerRPC()?.Invoke(Kill, pkg);
            }
        }
    }
}

internal static class QuestPreferences
{
    /// <summary>
    /// Local preference kept in QuestPreferences.cfg beside the gameplay config file rather than in
    /// the gameplay config itself.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<bool> AutoAcceptNext;

    internal static void Initialize(BepInEx.Configuration.ConfigFile gameplay)
    {
        var config = new BepInEx.Configuration.ConfigFile(System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(gameplay.ConfigFilePath),
            "QuestPreferences.cfg"), false);
        AutoAcceptNext = config.Bind("Journal", "AutoAcceptNext", false,
            "Automatically accept the next pending quest in the completed quest's journal line after rewards are granted. Local player preference; toggle in the quest journal.");
    }
}
