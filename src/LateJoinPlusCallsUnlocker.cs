/*
 * When the LateJoinPlus plug-in is loaded, patches its call-request check so call requests are
 * always allowed and late joiners can be called in. LateJoinPlus is found the same way
 * Plugin.OverrideLateJoinPlusGuard finds it, by GUID or by name; without it nothing is patched.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace GambleCartPack
{
    internal static class LateJoinPlusCallsUnlocker
    {
        internal static void Install(Harmony harmony)
        {
            try
            {
                PluginInfo info = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.FirstOrDefault(i =>
                    i != null && i.Instance != null && i.Metadata != null
                    && (i.Metadata.GUID.Equals("sampledev.repo.latejoinplus", StringComparison.OrdinalIgnoreCase)
                        || i.Metadata.Name.Equals("LateJoinPlus", StringComparison.OrdinalIgnoreCase)));
                if (info == null) return;

                MethodInfo check = AccessTools.Method(info.Instance.GetType().Assembly.GetType("LateJoinPlus.CallRequests"), "IsCallRequestAllowed");
                if (check == null)
                {
                    Plugin.Log.LogWarning("LateJoinPlus call request check not found; call requests left as they are.");
                    return;
                }

                harmony.Patch(check, postfix: new HarmonyMethod(typeof(LateJoinPlusCallsUnlocker), nameof(AllowCallRequest)));
                Plugin.Log.LogInfo("LateJoinPlus call requests unlocked for late joiners.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("LateJoinPlusCallsUnlocker failed: " + ex.Message);
            }
        }

        private static void AllowCallRequest(ref bool __result)
        {
            __result = true;
        }
    }
}
