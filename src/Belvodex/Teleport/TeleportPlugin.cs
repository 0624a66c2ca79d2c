/*
 * Static fields the module's classes share for logging and the host; both stay null until
 * something assigns them.
 */
using BepInEx.Logging;
using Belvodex.Hot;

namespace Belvodex.Teleport;

/// <summary>The module's shared log and host.</summary>
public static class TeleportPlugin {
    public static ManualLogSource Log;

    /// <summary>The chassis's side of the hand-off.</summary>
    public static HotHost Host;
}
