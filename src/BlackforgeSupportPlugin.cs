/*
 * Entry point that BepInEx loads: on Awake it bundles the plugin's logger, a Harmony instance
 * named by the plugin id and the version into a HotHost, and hands it to Support.Load, where all
 * the work happens.
 */
namespace Blackforge;

using Blackforge.Hot;
// The plugin of the mod sits in its own file, `Support.cs` holds the mod.
using BepInEx;

// Support for bug reports from the players.
// A helper writes `blackforge-support-ask.txt` into the BepInEx folder of a
// player: one ask per file, the first line is the ask in base64, wrapping the id
// of the ask, when it ends and the players the ask is for, the second line is the
// signature. The ask is sent to all players over a routed RPC, a player who is
// in the request list packs the game logs, the config folder and the newest
// crash folder and sends them to the Blackforge backend.
[BepInPlugin(Id, "Blackforge Support", Version)]
public class BlackforgeSupportPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the Harmony instance id, so patches made through the host are grouped under it.
    /// </summary>
    public const string Id = "ralbevik.blackforgesupport";
    public const string Version = "0.1.0";
    void Awake() { Support.Load(new HotHost(Logger, new HarmonyLib.Harmony(Id), Version)); }
}
