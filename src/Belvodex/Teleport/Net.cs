/*
 * Carries the exchange between a client and the server over four routed rpcs, and each answer goes
 * only to the peer that asked. A client asks once for the server's settings after a local player
 * appears, and asks for the list of connected portals when a cast needs it. Start must run before
 * any ask, because it registers the handlers and creates the Session object whose per-frame Tick
 * sends the settings ask. Stop undoes both and drops the server's settings. On a server the portal
 * list is built locally and handed straight to Pick.Open without any rpc. Clients accept answers
 * only from the server peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex.Teleport
{
    /// <summary>
    /// Every conversation between the client and a dedicated server, over routed rpcs.
    /// The client asks for things, the server answers.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// Each ask and each answer has its own name, and RpcNames lists all four so Stop can
        /// unregister them in one call.
        /// </summary>
        private const string SettingsAsk = "teleport_settings_ask";
        private const string SettingsCall = "teleport_settings";
        private const string PortalsAsk = "teleport_portals_ask";
        private const string PortalsCall = "teleport_portals";
        private static readonly string[] RpcNames =
        {
            SettingsAsk, SettingsCall, PortalsAsk, PortalsCall,
        };
        /// <summary>
        /// The object that carries the Session component, whose Update drives the per-frame ticks;
        /// it exists from Start until Stop.
        /// </summary>
        private static GameObject session;
        /// <summary>
        /// Set once the settings ask has gone out, so Tick sends it only once per session; Stop
        /// clears it so the next session asks again.
        /// </summary>
        private static bool asked;

        /// <summary>
        /// False while ZNet has no instance, so code that runs before a session counts itself as a
        /// client.
        /// </summary>
        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Registers the rpcs and the component that drives the session.</summary>
        public static void Start()
        {
            // Start first clears any earlier handlers and session object. Load can call Start
            // during a running game and the Game.Start postfix calls it again, yet only one set of
            // handlers and one Session remain.
            Stop();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // The settings answer carries the text from Settings.Values.Pack, and the portals
            // answer carries a ZPackage in the layout that OnPortalsAsk writes.
            rpc.Register(SettingsAsk, OnSettingsAsk);
            rpc.Register<string>(SettingsCall, OnSettings);
            rpc.Register(PortalsAsk, OnPortalsAsk);
            rpc.Register<ZPackage>(PortalsCall, OnPortals);
            session = new GameObject("TeleportSpells");
            session.AddComponent<Session>();
        }

        public static void Stop()
        {
            TeleportPlugin.Host.UnregisterRpc(RpcNames);
            if (session != null)
            {
                UnityEngine.Object.Destroy(session);
                session = null;
            }

            asked = false;
            // Without the server's copy, Settings.Current falls back to the local file until the
            // next session's answer arrives.
            Settings.Forget();
        }

        /// <summary>Asks the server for its settings once, as soon as there is a local player.</summary>
        public static void Tick()
        {
            // A server never asks itself. Without a local player the ask waits, and the check
            // repeats every frame until a player exists.
            if (asked || IsServer || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
            {
                return;
            }

            // The flag is set before the send, so an ask that gets no answer is not repeated in
            // this session.
            asked = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), SettingsAsk);
        }

        private static void OnSettingsAsk(long sender)
        {
            // Only the server answers; a client that receives this ask ignores it.
            if (!IsServer)
            {
                return;
            }

            // The server sends its own clamped file values back to the asking peer only.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SettingsCall, Settings.Local.Pack());
        }

        private static void OnSettings(long sender, string packed)
        {
            // Settings from any peer other than the server are ignored, and a server keeps its own
            // file values.
            if (IsServer || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }

            Settings.Values values = Settings.Values.Unpack(packed);
            // Unpack returns null when the text lacks seven parts or a number fails to parse; the
            // client then keeps its local settings.
            if (values == null)
            {
                TeleportPlugin.Log.LogWarning("teleport spells: the server sent settings this version cannot read: " + packed);
                return;
            }

            Settings.FromServer(values);
            if (ObjectDB.instance != null)
            {
                // Staff.Register runs again once the server's values are in force. It is skipped
                // while the item database is not loaded yet.
                Staff.Register(ObjectDB.instance);
            }
        }

        /// <summary>Asks the server which portals are connected and opens the map on them.</summary>
        public static void AskPortals()
        {
            // A server already holds the portal data, so it opens the pick directly with no round
            // trip.
            if (IsServer)
            {
                Pick.Open(ConnectedPortals());
                return;
            }

            // The answer arrives in OnPortals, which opens the pick; until then Pick.Waiting stops
            // a second ask.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), PortalsAsk);
        }

        private static void OnPortalsAsk(long sender)
        {
            if (!IsServer)
            {
                return;
            }

            List<Pick.Spot> spots = ConnectedPortals();
            // The layout is the count, then each portal's id, position, rotation, name and exit
            // distance. OnPortals must read the fields in exactly this order.
            ZPackage package = new ZPackage();
            package.Write(spots.Count);
            foreach (Pick.Spot spot in spots)
            {
                package.Write(spot.Id);
                package.Write(spot.Position);
                package.Write(spot.Rotation);
                package.Write(spot.Name);
                package.Write(spot.Exit);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, PortalsCall, package);
            TeleportPlugin.Log.LogInfo($"teleport spells: sent {spots.Count} connected portals to {sender}");
        }

        private static void OnPortals(long sender, ZPackage package)
        {
            if (IsServer || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }

            // The reads mirror the writes in OnPortalsAsk. An empty list still reaches Pick.Open,
            // which then tells the player that no portal lies in explored land.
            int count = package.ReadInt();
            List<Pick.Spot> spots = new List<Pick.Spot>(count);
            for (int i = 0; i < count; i++)
            {
                spots.Add(new Pick.Spot
                {
                    Id = package.ReadZDOID(),
                    Position = package.ReadVector3(),
                    Rotation = package.ReadQuaternion(),
                    Name = package.ReadString(),
                    Exit = package.ReadSingle(),
                });
            }

            Pick.Open(spots);
        }

        /// <summary>
        /// The portals of this world that lead somewhere: a portal whose connection points at a portal that exists.
        /// </summary>
        private static List<Pick.Spot> ConnectedPortals()
        {
            List<Pick.Spot> spots = new List<Pick.Spot>();
            // With no ZDO manager or no running game there is nothing to look up, and the empty
            // list opens no pick.
            if (ZDOMan.instance == null || Game.instance == null)
            {
                return spots;
            }

            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            {
                // Only objects whose prefab is one of the game's portal prefabs count.
                if (zdo == null || !Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
                {
                    continue;
                }

                ZDOID connection = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                // A portal with no partner, or whose partner object is no longer known, is left
                // out.
                if (connection.IsNone() || ZDOMan.instance.GetZDO(connection) == null)
                {
                    continue;
                }

                // The exit distance comes from the TeleportWorld on the portal's prefab. When the
                // prefab or that component is missing, 1 is used.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                TeleportWorld teleport = prefab != null ? prefab.GetComponent<TeleportWorld>() : null;
                spots.Add(new Pick.Spot
                {
                    Id = zdo.m_uid,
                    Position = zdo.GetPosition(),
                    Rotation = zdo.GetRotation(),
                    Name = zdo.GetString(ZDOVars.s_tag, string.Empty),
                    Exit = teleport != null ? teleport.m_exitDistance : 1f,
                });
            }

            return spots;
        }
    }
}
