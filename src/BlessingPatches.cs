/*
 * Runs before the revive chest spawns items, and only on the host with blessings on. If a dead or
 * down player can be revived, the normal spawn runs and a revive blessing is sent. Otherwise, the
 * spawn is replaced by a team blessing.
 */
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;

namespace PeakRoguelike;

/// Blessings at the revive statue, decided by the host.
[HarmonyPatch]
static class BlessingPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(RespawnChest), "SpawnItems")]
    static bool StatueBlessing(RespawnChest __instance, ref List<PhotonView> __result)
    {
        // Returning true lets the original method run unchanged.
        if (!Blessing.On || !PhotonNetwork.IsMasterClient)
            return true;

        if (Ascents.canReviveDead && Character.PlayerIsDeadOrDown())
        {
            // Once the chest has spawn history, later activations skip the roll and the broadcast.
            if (
                !__instance.HasSpawnTracking(out var tracker)
                || !tracker.HasSpawnHistory
            )
            {
                // A failed roll is only logged, so the blessing is still sent.
                try
                { Blessing.HostReviveRoll(); }
                catch (System.Exception exception)
                { Plugin.Log.LogWarning($"Revive dark offer roll failed: {exception.Message}"); }

                Net.Bless(__instance.photonView.ViewID, true);
                Plugin.Log.LogInfo(
                    "Revive statue: a random badge for every scout."
                );
            }
            return true;
        }

        // Returning false skips the original method, so callers get this empty list.
        __result = [];
        Net.Bless(__instance.photonView.ViewID, false);
        Plugin.Log.LogInfo("Revive statue: nobody to revive - blessing the team.");
        return false;
    }
}
