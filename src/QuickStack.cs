/*
 * Moves matching items from the player's inventory into nearby accessible chests, taking network
 * ownership of each chest first. Start queues one request per chest, nearest first. Chests owned
 * here are granted at once; for the others, an RPC goes to the current owner, and Grant there
 * hands ownership over and replies with the chest data revision. Receive records that reply. Tick
 * runs repeatedly and stacks into each chest once it is granted, owned here and its ZDO has
 * reached that revision. It drops requests that time out or become inaccessible and reports totals
 * when the queue empties.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace GearAndStorage
{
 internal static class QuickStack
 {
  private const string RequestRpc="GearAndStorage.StackRequest";
  private const string ResponseRpc="GearAndStorage.StackResponse";
  internal static ConfigEntry<bool> Enabled,ProtectHotbar;
  internal static ConfigEntry<float> Range;
  internal static ConfigEntry<KeyboardShortcut> Key;
  internal static bool Transferring;
  private static int serial;
  private static int moved,usedChests,skipped;
  private static readonly Dictionary<Container,Request> pending=new Dictionary<Container,Request>();
  /// <summary>
  /// Deadline is in realtime seconds. Id comes from a running serial and sets processing order.
  /// Owner is the peer whose reply is accepted.
  /// </summary>
  private sealed class Request{internal float Deadline;internal bool Granted,Local;internal uint Revision;internal long Owner;internal int Id;}
  internal static void Initialize(ConfigFile config)
  {
   Enabled=config.Bind("QuickStack","Enabled",true,"Stack matching items into accessible nearby chests. A single key press waits for ownership and the matching inventory revision.");
   Range=config.Bind("QuickStack","Range",20f,new ConfigDescription("Distance from player in metres.",new AcceptableValueRange<float>(1f,100f)));
   ProtectHotbar=config.Bind("QuickStack","ProtectHotbar",true,"Keep the first inventory row. Equipment and quick slots are always protected.");
   Key=config.Bind("Controls","QuickStack",new KeyboardShortcut(KeyCode.B),"Quick stack nearby chests.");
  }
  /// <summary>
  /// An item stays with the player if it is equipped, tagged by PlayerSlots, or, with ProtectHotbar
  /// on, sits in grid row 0.
  /// </summary>
  internal static bool Protected(ItemDrop.ItemData item){return item.m_equipped||PlayerSlots.Tag(item)>=0||ProtectHotbar.Value&&item.m_gridPos.y==0;}
  private static bool Accessible(Container c,Player p)
  {
   // Excludes tombstones, chests in use locally or by the shared inUse flag, wagons in use, chests
   // beyond Range and chests failing access or ward checks.
   return c!=null&&p!=null&&c.m_inventory!=null&&c.GetComponentInParent<TombStone>()==null&&c.m_nview!=null&&c.m_nview.IsValid()&&!c.IsInUse()&&c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse)==0&&(c.m_wagon==null||!c.m_wagon.InUse())&&Vector3.Distance(c.transform.position,p.transform.position)<=Range.Value&&c.CheckAccess(p.GetPlayerID())&&(!c.m_checkGuardStone||PrivateArea.CheckAccess(c.transform.position,0f,false,false));
  }
  internal static void Start(Player p)
  {
   // A press is ignored while any request is still pending, so the counters are never reset
   // mid-run.
   if(!Enabled.Value||pending.Count>0)return;
   skipped=usedChests=moved=0;
   foreach(var c in ChestCrafting.LoadedContainers.Where(c=>Accessible(c,p)).OrderBy(c=>Vector3.SqrMagnitude(c.transform.position-p.transform.position)).ToArray())
   {
    var local=c.m_nview.IsOwner();
    // Example: a request made at realtime 100 expires after 110; a locally owned chest starts
    // granted and never waits for a reply.
    var r=new Request{Deadline=Time.realtimeSinceStartup+10f,Id=++serial,Owner=c.m_nview.GetZDO().GetOwner(),Local=local,Granted=local};
    pending[c]=r;
    if(!local)c.m_nview.InvokeRPC(RequestRpc,p.GetPlayerID(),r.Id);
   }
   if(pending.Count==0)p.Message(MessageHud.MessageType.Center,GaS.L.T("Žádná přístupná truhla v dosahu."));
   else Tick(p,true);
  }
  internal static void Tick(Player player,bool canAct)
  {
   if(pending.Count==0)return;
   foreach(var entry in pending.OrderBy(i=>i.Value.Id).ToArray())
   {
    var chest=entry.Key;
    var r=entry.Value;
    // Any failed check removes the chest and counts it as skipped. This includes expired requests
    // and denials, which Receive marks with deadline -1. Passing canAct false cancels the whole
    // queue this way.
    if(!canAct||!Enabled.Value||!Accessible(chest,player)||Time.realtimeSinceStartup>r.Deadline){pending.Remove(chest);skipped++;continue;}
    if(!r.Granted||!chest.m_nview.IsOwner())continue;
    // A remote chest waits until the synced ZDO reaches the revision its old owner saved, so
    // stacking never works on stale contents.
    if(!r.Local&&chest.m_nview.GetZDO().DataRevision<r.Revision)continue;
    pending.Remove(chest);
    chest.Load();
    // Transferring is true only around StackAll and is cleared in finally even if stacking throws.
    Transferring=true;
    try
    {
     var before=player.GetInventory().GetAllItems().Sum(i=>i.m_stack);
     chest.m_inventory.StackAll(player.GetInventory(),false);
     var after=player.GetInventory().GetAllItems().Sum(i=>i.m_stack);
     // The moved count is the drop in the player's total stack size: 57 before and 32 after counts
     // 25 and marks the chest as used.
     var count=before-after;
     moved+=count;
     if(count>0)usedChests++;
    }
    finally{Transferring=false;}
   }
   if(pending.Count==0&&player!=null)
    player.Message(MessageHud.MessageType.Center,(moved>0?GaS.L.F("stack.result",moved,usedChests):GaS.L.T("Žádné odpovídající předměty k uložení nebo volné místo."))+(skipped>0?GaS.L.F("stack.skipped",skipped):""));
  }
  internal static void Reset(){pending.Clear();Transferring=false;}
  internal static void Receive(Container c,long sender,int id,bool granted,int revision)
  {
   // Only the reply for the current request id, sent by the peer that owned the chest when asked,
   // is accepted; stale or foreign replies are ignored.
   if(!pending.TryGetValue(c,out var request)||id!=request.Id||sender!=request.Owner)return;
   request.Granted=granted;
   request.Revision=(uint)revision;
   if(!granted)request.Deadline=-1;
  }
  internal static void Grant(Container c,long sender,long playerId,int id)
  {
   if(c.m_nview==null||!c.m_nview.IsValid()||!c.m_nview.IsOwner())return;
   // The owner repeats the access checks with the requesting player's ID and
   // ChestCrafting.MachineAccess for wards; distance is not checked on this side.
   var granted=Enabled.Value&&c.GetComponentInParent<TombStone>()==null&&!c.IsInUse()&&c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse)==0&&(c.m_wagon==null||!c.m_wagon.InUse())&&c.CheckAccess(playerId)&&(!c.m_checkGuardStone||ChestCrafting.MachineAccess(c.transform.position,playerId));
   uint rev=0;
   if(granted)
   {
    // Loading and then saving writes the inventory into the ZDO, and the revision after that save
    // is what the requester waits for. The ZDO is force-sent to the requester before ownership
    // passes to it.
    c.Load();
    c.Save();
    rev=c.m_nview.GetZDO().DataRevision;
    ZDOMan.instance.ForceSendZDO(sender,c.m_nview.GetZDO().m_uid);
    c.m_nview.GetZDO().SetOwner(sender);
   }
   // A reply is sent on denial too, carrying revision 0.
   c.m_nview.InvokeRPC(sender,ResponseRpc,id,granted,(int)rev);
  }
  [HarmonyPatch(typeof(Container),nameof(Container.Awake))]
  private static class Register
  {
   private static void Postfix(Container __instance)
   {
    if(__instance.m_nview==null||!__instance.m_nview.IsValid())return;
    var c=__instance;
    // Handlers are registered per instance at Awake, so each closure captures its own chest.
    c.m_nview.Register<long,int>(RequestRpc,(sender,playerId,id)=>Grant(c,sender,playerId,id));
    c.m_nview.Register<int,bool,int>(ResponseRpc,(sender,id,granted,revision)=>Receive(c,sender,id,granted,revision));
   }
  }
 }
 /// <summary>
 /// Keeps requirement amount text on one line by enabling auto-sizing that shrinks from the label's
 /// first-seen size down to at most 8.
 /// </summary>
 [HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.SetupRequirement))]
 internal static class RequirementUi
 {
  private sealed class FontSize{internal float Maximum;}
  private static readonly ConditionalWeakTable<TMPro.TMP_Text,FontSize> sizes=new ConditionalWeakTable<TMPro.TMP_Text,FontSize>();
  /// <summary>
  /// Runs after the named patch and at last priority, so these text settings override earlier
  /// postfixes.
  /// </summary>
  [HarmonyAfter("shudnal.MyLittleUI")]
  [HarmonyPriority(Priority.Last)]
  private static void Postfix(Transform elementRoot,bool __result)
  {
   if(!__result||elementRoot==null)return;
   var text=elementRoot.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
   if(text==null)return;
   // The first-seen maximum is cached per text object in a weak table, so repeated setups reuse it
   // instead of compounding. A 20pt label gets a minimum of 8, and a 6pt label a minimum of 6.
   var settings=sizes.GetValue(text,t=>new FontSize{Maximum=t.enableAutoSizing?t.fontSizeMax:t.fontSize});
   text.textWrappingMode=TMPro.TextWrappingModes.NoWrap;
   text.enableAutoSizing=true;
   text.fontSizeMax=settings.Maximum;
   text.fontSizeMin=Mathf.Min(8f,settings.Maximum);
   text.overflowMode=TMPro.TextOverflowModes.Overflow;
  }
 }
}
