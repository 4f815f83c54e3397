using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvbeTro
{
    // The handshake: the server sends its rules to every peer once it is identified,
    // and again after an admin's change; a change sent by a player who is not an
    // admin is ignored. Versioned: a message of another protocol version is ignored.
    internal static class Net
    {
        /// <summary>
        /// Both sides must use the same names, or the messages are never received.
        /// </summary>
        internal const string RpcName = "CynotixEM_Rules";
        internal const string SetName = "CynotixEM_Set";
        /// <summary>
        /// The first int of every message; the whole layout of Pack and Unpack depends on it.
        /// </summary>
        const int Version = 4;

        static bool _warnedVersion; // one note per session
        /// <summary>
        /// Layout, read back by Unpack in the same order: version, movesets, Lanvevex flag, rules,
        /// ashes, admin flag.
        /// </summary>
        static ZPackage Pack(string[] raw, Dictionary<string, string> rules, bool eld, string[] ashes, bool admin)
        {
            var p = new ZPackage();
            p.Write(Version);
            // raw and ashes may not be longer than Rules.Types, since each type name is looked up
            // by index.
            p.Write(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                // Types travel by name, so the receiver maps them onto its own order and drops
                // names it does not know.
                p.Write(Rules.Types[i]);
                p.Write(raw[i] ?? "");
            }
            p.Write(eld ? 1 : 0);
            p.Write(rules == null ? 0 : rules.Count);
            if (rules != null)
                foreach (var kv in rules) { p.Write(kv.Key); p.Write(kv.Value ?? ""); }
            int n = ashes == null ? 0 : ashes.Length;
            p.Write(n);
            for (int i = 0; i < n; i++)
            {
                p.Write(Rules.Types[i]);
                p.Write(ashes[i] ?? "");
            }
            // Refers to the receiving peer; OnSet never passes it on.
            p.Write(admin ? 1 : 0);
            return p;
        }

        static Msg Unpack(ZPackage pkg)
        {
            int v = pkg.ReadInt();
            // Another protocol version is ignored, and the log says so once
            if (v != Version)
            {
                if (!_warnedVersion)
                { _warnedVersion = true; Plugin.Log.LogWarning("EvbeTro: the other side runs another version of this mod (protocol " + v + ", this one " + Version + "): its rules are ignored. Update both."); }
                return null;
            }
            int n = pkg.ReadInt();
            // A count outside 0..64 drops the whole message before anything is allocated.
            if (n < 0 || n > 64) return null;
            var msg = new Msg { Movesets = new string[Rules.Types.Length] };
            for (int i = 0; i < n; i++)
            {
                string type = pkg.ReadString();
                string val = pkg.ReadString();
                int at = Array.IndexOf(Rules.Types, type);
                // Types missing from the message stay null.
                if (at >= 0) msg.Movesets[at] = val ?? "";
            }
            msg.Eld = pkg.ReadInt() != 0;
            int cn = pkg.ReadInt();
            if (cn < 0 || cn > 300) return null;
            var dict = new Dictionary<string, string>();
            for (int i = 0; i < cn; i++)
            {
                string key = pkg.ReadString();
                string val = pkg.ReadString();
                // Empty keys are dropped; a later duplicate overwrites an earlier one.
                if (!string.IsNullOrEmpty(key)) dict[key] = val ?? "";
            }
            msg.Rules = dict;
            int an = pkg.ReadInt();
            if (an < 0 || an > 64) return null;
            msg.Ashes = new string[Rules.Types.Length];
            for (int i = 0; i < an; i++)
            {
                string type = pkg.ReadString();
                string val = pkg.ReadString();
                int at = Array.IndexOf(Rules.Types, type);
                if (at >= 0) msg.Ashes[at] = val ?? "";
            }
            msg.Admin = pkg.ReadInt() != 0;
            return msg;
        }

        // The peer by its rpc
        internal static ZNetPeer PeerOf(ZNet z, ZRpc rpc)
        {
            if (z == null || rpc == null) return null;
            foreach (var peer in z.GetPeers())
                if (peer != null && peer.m_rpc == rpc) return peer;
            return null;
        }

        internal static void Send(ZRpc rpc)
        {
            if (rpc == null) return;
            // Admin status comes from the peer's host name; no host, or a failing IsAdmin, counts
            // as not an admin.
            try { bool adm = false; var z = ZNet.instance; var peer = PeerOf(z, rpc); string host = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : null;
                if (z != null && !string.IsNullOrEmpty(host)) { try { adm = z.IsAdmin(host); } catch { } }
                // The server always sends its own lists, never lists it received.
                rpc.Invoke(RpcName, Pack(Rules.LocalRaw(), RuleBook.Local(), Rules.EldenHooked, Ashes.LocalRaw(), adm)); }
            catch (Exception e) { Plugin.Log.LogWarning("Send: " + e.Message); }
        }

        internal static void Broadcast()
        {
            try
            {
                var z = ZNet.instance;
                if (z == null || !z.IsServer()) return;
                foreach (var peer in z.GetPeers())
                    if (peer != null && peer.IsReady()) Send(peer.m_rpc);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Broadcast: " + e.Message); }
        }

        internal static bool SendToServer(string[] raw, Dictionary<string, string> rules, string[] ashes)
        {
            try
            {
                var z = ZNet.instance;
                var peer = z != null ? z.GetServerPeer() : null;
                // False when there is no server connection, so the caller can tell that nothing
                // was sent.
                if (peer == null || peer.m_rpc == null) return false;
                // The admin flag is always false here; the server decides admin status from the
                // connection.
                peer.m_rpc.Invoke(SetName, Pack(raw, rules, Rules.EldenHooked, ashes, false));
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Send to server: " + e.Message); return false; }
        }

        // The server's rules, received on a client
        internal static void OnRules(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // The server ignores rules messages; a server keeps its own lists.
                if (ZNet.instance == null || ZNet.instance.IsServer()) return;
                var msg = Unpack(pkg);
                if (msg != null) Rules.SetRemote(msg.Movesets, msg.Rules, msg.Eld, msg.Ashes, msg.Admin);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Receive: " + e.Message); }
        }

        // An admin's new rules, received on the server
        internal static void OnSet(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                var z = ZNet.instance;
                if (z == null || !z.IsServer()) return;
                var peer = PeerOf(z, rpc);
                string host = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : null;
                // Decided from the connection's host, never from the package, and before anything
                // is unpacked.
                if (string.IsNullOrEmpty(host) || !z.IsAdmin(host))
                { Plugin.Log.LogWarning("A player who is not an admin tried to change the EvbeTro settings."); return; }
                var msg = Unpack(pkg);
                if (msg != null) Rules.ApplyLocal(msg.Movesets, msg.Rules, msg.Ashes);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Set: " + e.Message); }
        }

        internal sealed class Msg
        {
            internal string[] Movesets;
            internal Dictionary<string, string> Rules;
            internal bool Eld;
            internal string[] Ashes;   // raw list per weapon type: Ashes of War allowed, empty is no limit
            internal bool Admin;       // whether the receiving player is an admin on the server
        }
    }

    // A new connection: the server listens for admins' changes, a client for the
    // server's rules (and drops the last server's until then)
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ConnectionPatch
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                if (__instance == null || peer == null) return;
                // Each side registers only the direction it accepts: the server receives changes,
                // a client receives rules.
                if (__instance.IsServer()) peer.m_rpc.Register<ZPackage>(Net.SetName, Net.OnSet);
                else
                {
                    Rules.ClearRemote();           // from the last server, until this one has its say
                    peer.m_rpc.Register<ZPackage>(Net.RpcName, Net.OnRules);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Connection: " + e.Message); }
        }
    }

    // The peer is identified: the server sends it its rules
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class PeerInfoPatch
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (__instance == null || !__instance.IsServer()) return;
                var peer = Net.PeerOf(__instance, rpc);
                if (peer != null) Net.Send(peer.m_rpc);
            }
            catch (Exception e) { Plugin.Log.LogWarning("PeerInfo: " + e.Message); }
        }
    }
}
