// Stand-in for the game's network socket: the one connection of this game to the other, carried as byte messages
// that the start moves between the two games (an empty message closes the connection, a one-byte message opens it).
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Link
    {
        static readonly List<byte[]> outbox = new List<byte[]>();
        static ZNetPeer peer;

        // The game's network objects: ZNet (server or client, with this game's uid) and ZNetScene with its prefabs.
        public static void Start(bool server, long uid, IEnumerable<GameObject> prefabs)
        {
            ZNet.m_isServer = server;
            ZDOMan.m_sessionID = uid;
            var go = new GameObject("_NetScene");
            go.SetActive(false);
            go.AddComponent<ZNet>();
            go.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
            go.SetActive(true);
        }

        // A client opens the connection to the server and sends its peer info.
        public static void Connect()
        {
            outbox.Clear();
            outbox.Add(new byte[1]);
            ZNet.m_connectionStatus = ZNet.ConnectionStatus.Connecting;
            Open(true);
            ZNet.instance.SendPeerInfo(peer.m_rpc);
        }

        // End of a frame: ZDO changes are sent, then everything this game sent since the last call is handed over.
        public static byte[][] TakeOutgoing()
        {
            if (ZNet.instance != null) Frames.Catch(ZDOMan.instance.Update);
            var messages = outbox.ToArray();
            outbox.Clear();
            return messages;
        }

        // The other game's messages, in order; a handler's exception is logged as Unity logs it, and the rest still arrive.
        public static void Deliver(byte[][] messages)
        {
            foreach (var message in messages) Frames.Catch(() => Receive(message));
        }

        static void Receive(byte[] message)
        {
            if (ZNet.instance == null) return;
            if (message.Length > 1) { peer?.m_rpc.Receive(new ZPackage(message)); return; }
            var old = peer;
            peer = null;
            outbox.Clear();
            if (old != null) ZNet.instance.Disconnect(old);
            if (message.Length == 1) Open(false);
        }

        static void Open(bool toServer)
        {
            peer = new ZNetPeer(toServer);
            ZNet.instance.OnNewConnection(peer);
        }

        internal static void Send(ZRpc rpc, byte[] message) { if (peer != null && peer.m_rpc == rpc) outbox.Add(message); }
        internal static void Close(ZNetPeer closed)
        {
            if (closed != peer) return;
            peer = null;
            outbox.Add(new byte[0]);
        }
    }
}
