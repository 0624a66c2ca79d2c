/*
 * Runs the client side against a real dedicated server. The server class starts the example
 * program as its own dotnet process, on a free loopback port, in a temporary folder whose config
 * sets Seconds to 3, and it collects the process's standard output into a log. The tests then
 * bring up a client world in this process and check that settings and the connected-portal list
 * arrive through the routed RPCs, that answers from a peer other than the server are dropped, that
 * unreadable settings leave the current ones in force, and what each portal answer holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Belvodex.Teleport;
using UnityEngine;
using Xunit;

/// <summary>The start as a dedicated server in its own process and folder, with Seconds = 3.</summary>
public sealed class DedicatedServer : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder log = new StringBuilder();

    public DedicatedServer()
    {
        // Binding to port 0 lets the system choose a free port; the listener is stopped at once so
        // that the server process can bind that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        // The port goes into the static ZNet field, which is also passed to the server as an
        // argument below.
        ZNet.m_serverPort = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string folder = Directory.CreateTempSubdirectory("teleport-server").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // Seconds = 3 differs from the default 10, so a client that shows 3 must have the server's
        // settings.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "ralbevik.teleportspells.cfg"), "[Cast]\nSeconds = 3\n");
        // Standard input is redirected so that Dispose can close it, and standard output so that
        // the log can be collected.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "teleport-example.dll"), "server", ZNet.m_serverAddress, ZNet.m_serverPort.ToString() })
            start.ArgumentList.Add(arg);
        process = Process.Start(start);
        // Output lines arrive on another thread, so every read or write of the log takes the same
        // lock.
        process.OutputDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        process.BeginOutputReadLine();
    }

    public string Log { get { lock (log) return log.ToString(); } }

    public void Dispose()
    {
        // Closing standard input is how Dispose asks the server to end; a process still running
        // after five seconds is killed.
        process.StandardInput.Close();
        if (!process.WaitForExit(5000)) process.Kill();
        // Stops the in-process world that the last test of the class left running.
        World.Stop();
    }
}

/// <summary>
/// IClassFixture makes xUnit start one server for the class and share it among all of its tests.
/// </summary>
public class NetTests(DedicatedServer server) : IClassFixture<DedicatedServer>
{
    /// <summary>
    /// Calls the handler registered for the RPC directly, with any sender id, and bypasses the
    /// network; the arguments are re-wrapped from their bytes so that the handler reads them from
    /// the start, as it would a received package.
    /// </summary>
    private static void Send(string rpc, long sender, Action<ZPackage> write)
    {
        var args = new ZPackage();
        write(args);
        ZRoutedRpc.instance.m_functions[rpc.GetStableHashCode()].Invoke(sender, new ZPackage(args.GetArray()));
    }

    [Fact]
    public void A_client_casts_with_the_servers_settings_to_the_servers_portals()
    {
        Player player = Play.Start(World.Mode.Client);
        // The client has no portals of its own, so every pin it draws must come from the server.
        Assert.Empty(ZDOMan.instance.GetPortalList());
        // Waits until the server's 3 s replaces the local default of 10.
        Assert.True(Play.Until(() => Settings.Current.CastSeconds == 3f));
        Play.Give(player);
        Play.Attack();
        Assert.True(Play.Until(() => Pick.IsOpen));
        // The server logs how many portals it sent and to which session, which proves that the
        // pins came from it.
        Assert.True(Play.Until(() => server.Log.Contains($"sent 4 connected portals to {ZDOMan.GetSessionID()}")));
        Assert.Equal(new[] { "Meadows", "Black Forest", "Swamp" }, Play.DrawnPins);
        Assert.Contains("began, 3 s", Play.Click(10f, 10f));
        // The 3.05 s step covers the server's three-second cast plus one frame.
        Play.Step(3.05f);
        Assert.Equal(new Vector3(10f, 31f, 11f), player.transform.position);
        Assert.NotNull(Play.Root(Totem.PrefabName + "(Clone)"));
    }

    [Fact]
    public void Answers_from_another_peer_are_ignored_and_unreadable_settings_keep_those_in_force()
    {
        Play.Start(World.Mode.Client);
        Assert.True(Play.Until(() => Settings.Current.CastSeconds == 3f));
        string said = Play.Capture(() =>
        {
            // Sender 99 is not the server's peer, so both answers are dropped: nothing is logged,
            // CastSeconds stays at 3, and no pick opens.
            Send("teleport_settings", 99L, p => p.Write("Eitr:1|1|7|50|80|200|1"));
            Send("teleport_portals", 99L, p =>
            {
                p.Write(1);
                p.Write(new ZDOID(99L, 1u));
                p.Write(new Vector3(10f, 30f, 10f));
                p.Write(Quaternion.identity);
                p.Write("Stranger");
                p.Write(1f);
            });
        });
        Assert.Equal(3f, Settings.Current.CastSeconds);
        Assert.False(Pick.IsOpen);
        Assert.Equal("", said);
        // This answer does come from the server peer, but "seven" cannot be read, so a warning is
        // logged and the previous values stay in force.
        said = Play.Capture(() => Send("teleport_settings", ZRoutedRpc.instance.GetServerPeerID(), p => p.Write("Eitr:1|1|seven|50|80|200|1")));
        Assert.Contains("[Warning:Teleport Spells] teleport spells: the server sent settings this version cannot read: Eitr:1|1|seven", said);
        Assert.Equal(3f, Settings.Current.CastSeconds);
    }

    [Fact]
    public void A_clients_portal_ask_gets_each_connected_portal_in_order()
    {
        Play.Start(World.Mode.Client);
        ZPackage answer = null;
        long from = 0L;
        // Records who answers the ask and with what package.
        ZRoutedRpc.instance.Register<ZPackage>("teleport_portals", (sender, package) => (from, answer) = (sender, package));
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "teleport_portals_ask");
        Assert.True(Play.Until(() => answer != null));
        Assert.Equal(ZRoutedRpc.instance.GetServerPeerID(), from);
        // A portal with a destination counts as connected; the answer gives the count, then for
        // each portal its id, position, rotation, tag and a float of 1.
        var connected = World.Portals.Where(p => p.To != null).ToList();
        Assert.Equal(connected.Count, answer.ReadInt());
        foreach (var portal in connected)
        {
            ZDOID id = answer.ReadZDOID();
            // Each portal id carries the server's peer id as its UserID.
            Assert.Equal(from, id.UserID);
            Assert.Equal(portal.At, answer.ReadVector3());
            // Yaw is compared to two decimals, because converting through a quaternion shifts it
            // slightly.
            Assert.Equal(portal.Yaw, answer.ReadQuaternion().eulerAngles.y, 2);
            Assert.Equal((portal.Tag, 1f), (answer.ReadString(), answer.ReadSingle()));
        }
    }
}
