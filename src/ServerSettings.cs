/*
 * Syncs the mod's configuration from server to clients and requires the same mod version on both
 * sides. During the handshake, clients send their version in Hello and the server sends section,
 * key and serialized value for each synced entry. The server rebroadcasts whenever a setting or
 * the config file on disk changes. A client validates the whole package before applying it, keeps
 * its own values once, and then locks: local edits revert to the server value and saving is
 * blocked. Restore brings the local values back and resets other modules' network state when the
 * session ends or the server peer is gone.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace GearAndStorage
{
 internal static class ServerSettings
 {
  internal static bool Locked=>remote.Count>0;
  private const string Version=Plugin.Version;
  private const string Hello="GearAndStorage.Hello";
  private const string Settings="GearAndStorage.Settings";
  private static ConfigFile config;
  private static ConfigEntryBase[] entries;
  private static readonly Dictionary<ZRpc,string> versions=new Dictionary<ZRpc,string>();
  private static readonly Dictionary<ConfigEntryBase,string> local=new Dictionary<ConfigEntryBase,string>();
  private static readonly Dictionary<ConfigEntryBase,string> remote=new Dictionary<ConfigEntryBase,string>();
  private static ZRpc server;
  private static bool applying,saveOnSet;
  private static float nextCheck;
  private static DateTime lastWrite;
  internal static bool IsServer=>ZNet.instance!=null&&ZNet.instance.IsServer();
  internal static void Initialize(ConfigFile file)
  {
   config=file;
   // The Equipment, Controls and QuestsUI sections, and every QuickSlots key except Count, stay
   // per player. Ordinal sorting gives server and client the same order, which Receive relies on
   // when it reads values by position.
   entries=config.Select(kv=>kv.Value).Where(e=>e.Definition.Section!="Equipment"&&e.Definition.Section!="Controls"&&e.Definition.Section!="QuestsUI"&&(e.Definition.Section!="QuickSlots"||e.Definition.Key=="Count")).OrderBy(e=>e.Definition.Section,StringComparer.Ordinal).ThenBy(e=>e.Definition.Key,StringComparer.Ordinal).ToArray();
   config.SettingChanged+=(_,args)=>
   {
    // applying marks changes made by this class itself, so they are neither reverted nor
    // rebroadcast.
    if(applying)return;
    if(remote.TryGetValue(args.ChangedSetting,out var value))
    {
     applying=true;
     try{args.ChangedSetting.SetSerializedValue(value);}
     finally{applying=false;}
    }
    else if(IsServer)Broadcast();
    WorkbenchNetwork.Invalidate();
   };
   lastWrite=File.GetLastWriteTimeUtc(config.ConfigFilePath);
  }
  internal static void Tick()
  {
   if(Time.realtimeSinceStartup<nextCheck)return;
   nextCheck=Time.realtimeSinceStartup+2;
   // Runs at most every 2 seconds; once the server connection is missing from the peer list, the
   // local values are restored.
   if(Locked&&(ZNet.instance==null||!ZNet.instance.GetPeers().Any(p=>p.m_rpc==server)))Restore();
   if(!IsServer)return;
   var current=File.GetLastWriteTimeUtc(config.ConfigFilePath);
   // Only the server watches the file's write time. Events raised by the reload are suppressed,
   // and a single broadcast follows.
   if(current==lastWrite)return;
   lastWrite=current;
   applying=true;
   try{config.Reload();}
   catch(Exception e){Plugin.Log.LogWarning("Cannot reload server configuration: "+e.Message);}
   finally{applying=false;}
   Broadcast();
   WorkbenchNetwork.Invalidate();
  }
  private static ZPackage Package()
  {
   var p=new ZPackage();
   // Layout: version, entry count, then section, key and value strings for each entry in entries
   // order.
   p.Write(Version);
   p.Write(entries.Length);
   foreach(var entry in entries)
   {
    p.Write(entry.Definition.Section);
    p.Write(entry.Definition.Key);
    p.Write(entry.GetSerializedValue());
   }
   return p;
  }
  private static void Broadcast()
  {
   if(!IsServer)return;
   foreach(var peer in ZNet.instance.GetPeers())
    if(peer.IsReady()&&versions.TryGetValue(peer.m_rpc,out var version)&&version==Version)
     peer.m_rpc.Invoke(Settings,Package());
  }
  private static void Receive(ZRpc rpc,ZPackage pkg)
  {
   if(IsServer||rpc!=server)return;
   try
   {
    // A version, count or schema mismatch, an unparsable value or a value outside its acceptable
    // range throws. Any of these rejects the whole package before anything is applied.
    if(pkg.ReadString()!=Version||pkg.ReadInt()!=entries.Length)throw new Exception("Configuration version mismatch");
    var values=new Dictionary<ConfigEntryBase,string>();
    foreach(var entry in entries)
    {
     if(pkg.ReadString()!=entry.Definition.Section||pkg.ReadString()!=entry.Definition.Key)throw new Exception("Configuration schema mismatch");
     var value=pkg.ReadString();
     var parsed=TomlTypeConverter.ConvertToValue(value,entry.SettingType);
     if(entry.Description.AcceptableValues!=null&&!entry.Description.AcceptableValues.IsValid(parsed))throw new Exception("Invalid server setting");
     values.Add(entry,value);
    }
    // Local values and the save flag are captured only on the first accepted package, so later
    // packages never replace them with server values.
    if(!Locked)
    {
     saveOnSet=config.SaveOnConfigSet;
     foreach(var entry in entries)local[entry]=entry.GetSerializedValue();
    }
    // Turning off save-on-set keeps server values out of the client's own file.
    config.SaveOnConfigSet=false;
    applying=true;
    try
    {
     foreach(var pair in values)
     {
      remote[pair.Key]=pair.Value;
      pair.Key.SetSerializedValue(pair.Value);
     }
    }
    finally{applying=false;}
    WorkbenchNetwork.Invalidate();
    Plugin.Log.LogInfo("Server configuration applied and locked for this session.");
   }
   catch(Exception e)
   {
    Plugin.Log.LogError(e.Message);
    Reject(rpc);
   }
  }
  private static void Reject(ZRpc rpc)
  {
   Plugin.Log.LogError("GearAndStorage "+Version+" is required on the server and every client.");
   // The server sends an Error RPC to the peer, while a client sets its own connection status;
   // either side then disconnects the peer if it is known.
   if(IsServer)rpc.Invoke("Error",(int)ZNet.ConnectionStatus.ErrorVersion);else ZNet.m_connectionStatus=ZNet.ConnectionStatus.ErrorVersion;
   var peer=ZNet.instance.GetPeer(rpc);
   if(peer!=null)ZNet.instance.Disconnect(peer);
  }
  internal static void Restore()
  {
   // Decided before local is cleared: the file is saved only if server values had been applied and
   // saving was on before.
   var save=local.Count>0&&saveOnSet;
   applying=true;
   try
   {
    foreach(var pair in local)pair.Key.SetSerializedValue(pair.Value);
    if(local.Count>0)config.SaveOnConfigSet=saveOnSet;
    local.Clear();
    remote.Clear();
    versions.Clear();
    server=null;
    WorkbenchNetwork.Reset();
    QuestNetwork.Reset();
    QuickStack.Reset();
    CraftingChestSync.Reset();
   }
   finally{applying=false;}
   if(save)config.Save();
  }
  internal static bool FromServer(ZRpc rpc){return !IsServer&&rpc==server&&Locked;}
  internal static IEnumerable<ZNetPeer> Clients(){return ZNet.instance.GetPeers().Where(p=>p.IsReady()&&versions.TryGetValue(p.m_rpc,out var v)&&v==Version);}
  [HarmonyPatch(typeof(ConfigFile),"Save")]
  private static class PreventRemoteSave
  {
   /// <summary>
   /// While locked, saves of this config file are skipped; other config files save normally.
   /// </summary>
   private static bool Prefix(ConfigFile __instance){return __instance!=config||!Locked;}
  }
  [HarmonyPatch(typeof(ZNet),nameof(ZNet.OnNewConnection))]
  private static class Register
  {
   private static void Prefix(ZNetPeer peer)
   {
    // The client records which peer is the server, and every connection gets the RPC handlers
    // before any handshake message arrives.
    if(!IsServer&&peer.m_server)server=peer.m_rpc;
    peer.m_rpc.Register<string>(Hello,(rpc,version)=>{if(IsServer)versions[rpc]=version;});
    peer.m_rpc.Register<ZPackage>(Settings,Receive);
    WorkbenchNetwork.Register(peer.m_rpc);
    QuestNetwork.Register(peer.m_rpc);
   }
  }
  [HarmonyPatch(typeof(ZNet),"SendPeerInfo")]
  private static class Send
  {
   private static void Prefix(ZRpc rpc)
   {
    // The server pushes settings and other modules' state as its peer info goes out, while a
    // client announces its version.
    if(IsServer){rpc.Invoke(Settings,Package());WorkbenchNetwork.Send(rpc);QuestNetwork.Send(rpc);}
    else rpc.Invoke(Hello,Version);
   }
  }
  [HarmonyPatch(typeof(ZNet),"RPC_PeerInfo")]
  private static class RequireMod
  {
   private static bool Prefix(ZRpc rpc)
   {
    // The server accepts peer info only from clients whose Hello matched; a client accepts it only
    // from the server after settings have locked. Anything else is rejected and disconnected.
    var accepted=IsServer?versions.TryGetValue(rpc,out var v)&&v==Version:rpc==server&&Locked;
    if(!accepted)Reject(rpc);
    return accepted;
   }
  }
  [HarmonyPatch(typeof(ZNet),"OnDestroy")]
  private static class Leave
  {
   private static void Postfix()
   {
    // Leaving the game brings back the player's own settings.
    Restore();
   }
  }
 }
}
