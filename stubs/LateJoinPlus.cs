/*
 * Stand-in for the LateJoinPlus plug-in, only the part GambleCartPack touches: a loaded plug-in
 * with GUID "sampledev.repo.latejoinplus", its [Lobby Guard] and [Calls] config entries, and the
 * check that decides whether a call request is allowed. Its own check allows calls only when
 * AllowCallRequests is on and no level is running, so late joiners cannot be called in mid-level.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;

namespace LateJoinPlus
{
    [BepInPlugin("sampledev.repo.latejoinplus", "LateJoinPlus", "1.0.0")]
    public class LateJoinPlusPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> LobbyGuardEnabled;
        internal static ConfigEntry<bool> HoldBackModOnlyObjects;
        internal static ConfigEntry<bool> AllowCallRequests;

        private void Awake()
        {
            LobbyGuardEnabled = Config.Bind("Lobby Guard", "Enabled", true, "Hold late joiners in the lobby while a level generates.");
            HoldBackModOnlyObjects = Config.Bind("Lobby Guard", "HoldBackModOnlyObjects", true, "Hold back objects that only modded clients know.");
            AllowCallRequests = Config.Bind("Calls", "AllowCallRequests", false, "Let players ask the host to call late joiners in.");
        }
    }

    public static class CallRequests
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCallRequestAllowed() =>
            LateJoinPlusPlugin.AllowCallRequests != null && LateJoinPlusPlugin.AllowCallRequests.Value && !SemiFunc.RunIsLevel();
    }
}
