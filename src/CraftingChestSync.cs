/*
 * Hands a crafting chest's ownership from the peer that owns it to a player who asks for it, by
 * way of a request and reply RPC pair registered on every container. The requesting side keeps one
 * pending entry per chest and resends every five seconds while it waits. The owning side checks
 * the chest, saves it and hands ownership over, caching its answer so a resend with the same id
 * gets the same reply. Ready then loads the inventory once ownership and the saved revision have
 * both arrived. Reset and Prune drop entries from both tables, Prune only those whose chest or
 * view is no longer valid.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace GearAndStorage
{
  /* Ownership client for crafting chests. RPC sends wait for a reply,
     and owner-side checks cover usage, access, and ward state. */
  internal static class CraftingChestSync
  {
    private const string RequestName = "GearAndStorage.CraftRequest";
    private const string ReplyName = "GearAndStorage.CraftReply";
    /// <summary>
    /// Owner side: the last answer sent to each requesting peer, kept per chest so a repeated
    /// request id is answered the same way.
    /// </summary>
    private static readonly Dictionary<Container, Dictionary<long, Reply>> replies = new Dictionary<Container, Dictionary<long, Reply>>();
    /// <summary>
    /// Requester side: at most one open request per chest, removed once Ready loads it or a refusal
    /// arrives.
    /// </summary>
    private static readonly Dictionary<Container, Pending> pending = new Dictionary<Container, Pending>();
    /// <summary>
    /// Counter for request ids; each new request takes the next value, while resends reuse their
    /// old one.
    /// </summary>
    private static int serial;

    private sealed class Pending { internal long Owner; internal int Id; internal float Until; internal uint Revision; internal bool Granted; }
    private sealed class Reply { internal int Id; internal int Revision; internal bool Granted; }

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class Register
    {
      private static void Postfix(Container __instance)
      {
        Container c = __instance;
        if (c.m_nview == null || !c.m_nview.IsValid()) return;
        // Both handlers capture this container, so a reply or request is always handled against
        // the chest whose view received it.
        c.m_nview.Register<long, int>(RequestName, (sender, playerId, id) => Grant(c, sender, playerId, id));
        c.m_nview.Register<int, bool, int>(ReplyName, (sender, id, granted, revision) => Receive(c, sender, id, granted, revision));
      }
    }

    internal static void Reset() { pending.Clear(); replies.Clear(); }

    internal static void Prune()
    {
      List<Container> stale = new List<Container>();
      foreach (KeyValuePair<Container, Pending> kv in pending) if (kv.Key == null || kv.Key.m_nview == null || !kv.Key.m_nview.IsValid()) stale.Add(kv.Key);
      foreach (Container c in stale) pending.Remove(c);
      stale.Clear();
      foreach (KeyValuePair<Container, Dictionary<long, Reply>> kv in replies) if (kv.Key == null || kv.Key.m_nview == null || !kv.Key.m_nview.IsValid()) stale.Add(kv.Key);
      foreach (Container c in stale) replies.Remove(c);
    }

    internal static bool Ready(Container c)
    {
      Pending p;
      if (!pending.TryGetValue(c, out p)) return true;
      // After a grant, ownership alone is not enough: loading only once the local data has reached
      // the revision the holder saved avoids reading the inventory from older data. Ownership that
      // came without a grant (the holder left before answering) ends the request.
      if (c.m_nview.IsOwner() && (!p.Granted || c.m_nview.GetZDO().DataRevision >= p.Revision)) { c.Load(); pending.Remove(c); return true; }
      return false;
    }

    internal static void Request(Container c, Player player)
    {
      Pending p;
      if (pending.TryGetValue(c, out p))
      {
        // Resends only after the deadline: a request made at t=10 sets Until to 15, a call at t=12
        // returns, and one at t=16 resends the same id and moves Until to 21.
        if (Ready(c) || Time.realtimeSinceStartup < p.Until) return;
        p.Until = Time.realtimeSinceStartup + 5f;
        c.m_nview.InvokeRPC(p.Owner, RequestName, player.GetPlayerID(), p.Id);
        return;
      }
      // An owner already holds the chest, so no request is opened.
      if (c.m_nview.IsOwner()) return;
      // The target is whoever owns the ZDO now; resends keep going to this peer even if ownership
      // moves.
      p = new Pending { Owner = c.m_nview.GetZDO().GetOwner(), Id = ++serial, Until = Time.realtimeSinceStartup + 5f };
      pending[c] = p;
      c.m_nview.InvokeRPC(p.Owner, RequestName, player.GetPlayerID(), p.Id);
    }

    internal static void Receive(Container c, long sender, int id, bool granted, int revision)
    {
      Pending p;
      // Replies that answer an older id, or come from a peer other than the one asked, are
      // ignored.
      if (!pending.TryGetValue(c, out p) || p.Id != id || p.Owner != sender) return;
      // A refusal ends the request, so the next Request call starts fresh with a new id.
      if (!granted) { pending.Remove(c); return; }
      p.Granted = granted;
      p.Revision = (uint)revision;
    }

    internal static void Grant(Container c, long sender, long playerId, int id)
    {
      if (c.m_nview == null || !c.m_nview.IsValid()) return;
      Dictionary<long, Reply> senders;
      Reply previous;
      // A resend whose id matches the cached answer gets that answer again, without checking the
      // chest a second time or handing it over twice.
      if (replies.TryGetValue(c, out senders) && senders.TryGetValue(sender, out previous) && previous.Id == id) { c.m_nview.InvokeRPC(sender, ReplyName, previous.Id, previous.Granted, previous.Revision); return; }
      // A peer that no longer owns the chest refuses with revision 0.
      if (!c.m_nview.IsOwner()) { c.m_nview.InvokeRPC(sender, ReplyName, id, false, 0); return; }
      // Every check must pass: crafting enabled, no request of our own open, not a tombstone, not
      // in use here, in the ZDO or on a wagon, the sender controls that player, and container and
      // ward access allow them.
      bool granted = ChestCrafting.IsEnabled && Ready(c)
        && c.GetComponentInParent<TombStone>() == null && !c.IsInUse() && c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 0
        && (c.m_wagon == null || !c.m_wagon.InUse()) && IsPlayerOf(sender, playerId) && c.CheckAccess(playerId) && (!c.m_checkGuardStone || ChestCrafting.MachineAccess(c.transform.position, playerId));
      uint revision = 0;
      if (granted)
      {
        // Saving before reading the revision gives the requester the value that Ready waits for.
        c.Load(); c.Save(); revision = c.m_nview.GetZDO().DataRevision;
        // The chest data is pushed to the requester before ownership changes hands.
        ZDOMan.instance.ForceSendZDO(sender, c.m_nview.GetZDO().m_uid);
        c.m_nview.GetZDO().SetOwner(sender);
      }
      if (!replies.TryGetValue(c, out senders)) replies[c] = senders = new Dictionary<long, Reply>();
      senders[sender] = new Reply { Id = id, Granted = granted, Revision = (int)revision };
      c.m_nview.InvokeRPC(sender, ReplyName, id, granted, (int)revision);
    }

    /// <summary>
    /// True only when a valid player object owned by the sending peer carries the claimed player
    /// id.
    /// </summary>
    private static bool IsPlayerOf(long sender, long playerId)
    {
      foreach (Player p in Player.GetAllPlayers())
        if (p != null && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetOwner() == sender && p.GetPlayerID() == playerId) return true;
      return false;
    }
  }
}
