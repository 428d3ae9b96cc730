using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// On the master client, a grant carrying the marker spawns the drink, marks it by instance guid and
/// hands it to the character, in place of the vanilla grant.
/// </summary>
[HarmonyPatch]
internal static class SugarRushGrant
{
    internal const int Marker = -7717;   // an unused cooked amount carrying the "this is the sugar rush" mark through the grant

    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameUtils), "InstantiateAndGrabRPC")]
    private static bool Grant(string itemPrefabName, PhotonView characterView, int cookedAmount)
    {
        // Any other grant, or a client that is not master, goes to the vanilla method.
        if (cookedAmount != Marker || !PhotonNetwork.IsMasterClient) return true;
        try
        {
            Character chr = characterView.GetComponent<Character>();
            chr.refs.items.lastEquippedSlotTime = 0f;
            Bodypart rest = chr.GetBodypart(BodypartType.Hip);
            Item itm = PhotonNetwork.InstantiateItemRoom(itemPrefabName, rest.transform.position + rest.transform.forward * 0.5f,
                Quaternion.identity, true).GetComponent<Item>();
            // An item without data gets a fresh guid and is registered, so there is always a guid
            // to mark.
            if (itm.data == null) { itm.data = new ItemInstanceData(System.Guid.NewGuid()); ItemInstanceDataHandler.AddInstanceData(itm.data); }
            // Marked before the pickup.
            SugarRush.Mark(itm.data.guid);
            // The mark is set, and shared when in a room, before the drink reaches the character.
            itm.Interact(chr);
            Plugin.Log.LogInfo("Sugar-Rush: marked before pickup (never stacks).");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Sugar-Rush grant failed: {e.Message}"); }
        // The vanilla grant is skipped even when this one failed, so a failed grant gives nothing.
        return false;   // the vanilla grant is replaced
    }
}
