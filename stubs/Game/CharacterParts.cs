// Stand-in for the game's scout systems (global namespace): movement forces and gravity, jumping,
// gliding and the jetpack, wall, rope and vine climbing, the item hands (selecting, dropping,
// hammering pitons), the helping hand, balloons and the animation pose.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>
/// Drives the scout by writing the hip rigidbody's velocity directly in each physics step, with
/// stamina drained by sprinting, jumping, gliding and climbing. Items are equipped by destroying
/// the held copy and instantiating the slot's prefab. Dropping an item empties its slot, and only
/// the master client spawns the room item. A piton is hammered once the held prefab's primary use
/// time has built up, which uses up its slot. Tied balloons join their character's list in
/// RPC_Init, add lift per balloon to GetGravityForce, and pop after popTime on the owning client.
/// </summary>
public class CharacterMovement : MonoBehaviour
{
    public Character character;
    public float movementForce = 10f, sprintMultiplier = 2f, movementModifier = 1f, jumpImpulse = 8f, jumpGravity = 20f,
        maxGravity = -20f, drag = 0.5f, jetpackFuelDecaySpeed = 20f, balloonFloatMultiplier = 1f;
    public SFX_Instance[] boostPlayer = Array.Empty<SFX_Instance>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementForce()
    {
        var ip = character.input;
        float sprint = ip != null && (ip.sprintIsPressed || ip.sprintToggleIsPressed) ? sprintMultiplier : 1f;
        return movementForce * movementModifier * sprint;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetGravityForce()
    {
        var g = Vector3.down * jumpGravity;
        if (character.refs.balloons.tiedBalloons.Count > 0)
            g += Vector3.up * character.refs.balloons.balloonFloatAmount * character.refs.balloons.tiedBalloons.Count * balloonFloatMultiplier;
        return g;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JumpRpc(bool isPalJump)
    {
        var rb = character.refs.hip != null ? character.refs.hip.GetComponent<Rigidbody>() : null;
        if (rb == null) return;
        var v = rb.velocity; v.y = jumpImpulse; rb.velocity = v;
        character.data.isGrounded = false;
        character.UseStamina(0.05f);
    }

    /// <summary>Landing from a height hurts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckFallDamage()
    {
        var rb = character.refs.hip != null ? character.refs.hip.GetComponent<Rigidbody>() : null;
        if (rb == null) return;
        float speed = -rb.velocity.y;
        if (speed > 15f) character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, (speed - 15f) * 0.02f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyGlider(float extraDrag, float extraXZDrag, float soarForwardForce)
    {
        var rb = character.refs.hip != null ? character.refs.hip.GetComponent<Rigidbody>() : null;
        if (rb == null) return;
        var v = rb.velocity;
        v.y *= extraDrag; v.x *= extraXZDrag; v.z *= extraXZDrag;
        v += character.data.lookDirection_Flat * soarForwardForce * Time.fixedDeltaTime;
        rb.velocity = v;
        character.UseStamina(0.01f * Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryJetpack()
    {
        var item = character.data.currentItem;
        var jet = item != null ? item.GetComponent<JetpackItem>() : null;
        if (jet == null) return;
        var fuel = item.GetData<FloatItemData>(DataEntryKey.Fuel);
        if (fuel.Value <= 0f) return;
        fuel.Value = Mathf.Max(0f, fuel.Value - jetpackFuelDecaySpeed * Time.fixedDeltaTime);
        character.AddForce(Vector3.up * 25f);
    }

    private void FixedUpdate()
    {
        if (character == null || character.data.dead) return;
        var ip = character.input;
        // Holding use with a jetpack in hand flies it.
        if (ip != null && ip.usePrimaryIsPressed && character.data.currentItem != null
            && character.data.currentItem.GetComponent<JetpackItem>() != null) TryJetpack();
        if (ip != null && ip.jumpWasPressed && character.data.isGrounded) JumpRpc(false);
        var rb = character.refs.hip != null ? character.refs.hip.GetComponent<Rigidbody>() : null;
        if (rb == null) return;
        if (ip == null || ip.movementInput.sqrMagnitude < 0.01f)
        {
            // A grounded scout who lets go of the keys stops where they stand.
            if (ip != null && character.data.isGrounded) rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
            return;
        }
        var flat = character.data.lookDirection_Flat;
        var right = Vector3.Cross(Vector3.up, flat);
        var dir = (flat * ip.movementInput.y + right * ip.movementInput.x).normalized;
        var v = rb.velocity;
        var target = dir * GetMovementForce() * 0.5f;
        v.x = target.x; v.z = target.z;
        rb.velocity = v;
        if (ip.sprintIsPressed) character.UseStamina(0.1f * Time.fixedDeltaTime);
    }
}

public class CharacterClimbing : MonoBehaviour
{
    public Character character;
    public Vector2 playerSlide;
    public float climbSpeedMod = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckFallDamage() => character.refs.movement.CheckFallDamage();

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ClimbJump()
    {
        playerSlide += new Vector2(0f, 2f);
        character.UseStamina(0.15f);
    }

    /// <summary>Starts climbing a wall.</summary>
    public void StartClimbing() { character.data.isClimbing = true; character.data.isGrounded = false; }

    private void FixedUpdate()
    {
        if (character == null || !character.data.isClimbing) return;
        character.UseStamina(0.05f * Time.fixedDeltaTime / Mathf.Max(0.1f, climbSpeedMod));
        if (character.data.currentStamina + character.data.extraStamina <= 0f) character.data.isClimbing = false;
        playerSlide = Vector2.Lerp(playerSlide, Vector2.zero, Time.fixedDeltaTime * 4f);
    }
}

public class CharacterRopeHandling : MonoBehaviour
{
    public Character character;
    public float climbSpeedMod = 1f;
    public PhotonView view => character != null ? character.photonView : GetComponent<PhotonView>();

    [PunRPC]
    public void StopRopeClimbingRpc(bool fall)
    {
        character.data.heldRope?.charactersClimbing.Remove(character);
        character.data.isRopeClimbing = false;
        character.data.heldRope = null;
    }
}

public class CharacterVineClimbing : MonoBehaviour
{
    public Character character;
    public float climbSpeedMod = 1f;
}

public class CharacterItems : MonoBehaviourPun
{
    public Character character;
    public Optionable<byte> currentSelectedSlot, lastSelectedSlot;
    public float lastSwitched, lastEquippedSlotTime, climbingSpikeTick;
    public int timesSwitchedRecently;
    public bool lockedFromSwitching;
    public ItemSlot currentClimbingSpikeItemSlot;

    /// <summary>Takes the slot's item in hand (or empties the hand).</summary>
    public void EquipSlot(Optionable<byte> slot)
    {
        if (character.data.currentItem != null)
        {
            UnityEngine.Object.Destroy(character.data.currentItem.gameObject);
            character.data.currentItem = null;
        }
        // The slot last selected: scrolling steps on from it.
        if (slot.IsSome) lastSelectedSlot = slot;
        currentSelectedSlot = slot;
        lastEquippedSlotTime = Time.time;
        if (slot.IsNone) return;
        var s = character.player?.GetItemSlot(slot.Value);
        if (s == null || s.IsEmpty()) { currentSelectedSlot = Optionable<byte>.None; return; }
        var held = UnityEngine.Object.Instantiate(s.prefab.gameObject, character.Center + character.data.lookDirection_Flat * 0.5f, Quaternion.identity);
        held.name = s.prefab.gameObject.name;
        var item = held.GetComponent<Item>();
        item.itemState = ItemState.Held;
        item.data = s.data;
        item.holderCharacter = item.trueHolderCharacter = character;
        var pv = held.GetComponent<PhotonView>();
        if (pv != null && pv.ViewID == 0) { pv.ViewID = PhotonNetwork.AllocateViewID(false); pv.OwnerActorNr = character.photonView.OwnerActorNr; }
        character.data.currentItem = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoSwitching()
    {
        var ip = character.input;
        if (ip == null || lockedFromSwitching || ip.itemSwitchBlocked) return;
        if (!ip.selectSlotForwardWasPressed && !ip.selectSlotBackwardWasPressed) return;
        var slots = character.player.itemSlots;
        int at = currentSelectedSlot.IsSome ? Array.FindIndex(slots, s => s.itemSlotID == currentSelectedSlot.Value) : -1;
        at = (at + (ip.selectSlotForwardWasPressed ? 1 : -1) + slots.Length) % slots.Length;
        EquipSlot(Optionable<byte>.Some(slots[at].itemSlotID));
        lastSwitched = Time.time;
        timesSwitchedRecently++;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemRpc(byte slotID, ItemInstanceData itemInstanceData, bool cacheToDroppedItems)
    {
        var slot = character.player?.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        string prefab = slot.GetPrefabName();
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) EquipSlot(Optionable<byte>.None);
        character.player.EmptySlot(Optionable<byte>.Some(slotID));
        if (PhotonNetwork.IsMasterClient)
        {
            var go = PhotonNetwork.InstantiateItemRoom(prefab, character.Center + character.data.lookDirection_Flat, Quaternion.identity);
            go?.GetComponent<PhotonView>().RPC("SetItemInstanceDataRPC", RpcTarget.All, itemInstanceData);
        }
    }

    [PunRPC]
    public void DropItemFromSlotRPC(byte slotID, Vector3 position)
    {
        var slot = character.player?.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        var data = slot.data;
        string prefab = slot.GetPrefabName();
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) EquipSlot(Optionable<byte>.None);
        character.player.EmptySlot(Optionable<byte>.Some(slotID));
        if (PhotonNetwork.IsMasterClient)
            PhotonNetwork.InstantiateItemRoom(prefab, position, Quaternion.identity)?.GetComponent<PhotonView>().RPC("SetItemInstanceDataRPC", RpcTarget.All, data);
    }

    /// <summary>Everything the scout carries goes on the ground (on death).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems(bool includeBackpack)
    {
        var p = character.player;
        if (p == null) return;
        foreach (var s in p.itemSlots.Concat(includeBackpack ? new ItemSlot[] { p.backpackSlot } : Array.Empty<ItemSlot>()))
            if (!s.IsEmpty()) DropItemFromSlotRPC(s.itemSlotID, character.Center + Vector3.up);
    }

    public void DeleteMyBackpack()
    {
        var p = character.player;
        if (p == null) return;
        p.backpackSlot.EmptyOut();
        p.itemsChangedAction?.Invoke(p.itemSlots);
    }

    /// <summary>Starts hammering the held piton into a wall.</summary>
    public void StartClimbingSpike()
    {
        if (currentSelectedSlot.IsNone) return;
        currentClimbingSpikeItemSlot = character.player.GetItemSlot(currentSelectedSlot.Value);
        climbingSpikeTick = 0.0001f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateClimbingSpikeUse()
    {
        if (climbingSpikeTick <= 0f || currentClimbingSpikeItemSlot == null) return;
        climbingSpikeTick += Time.deltaTime;
        var prefab = currentClimbingSpikeItemSlot.prefab;
        if (prefab == null || climbingSpikeTick < prefab.usingTimePrimary) return;
        climbingSpikeTick = 0f;
        var at = character.Center + character.data.lookDirection_Flat * 0.6f;
        Physics.Raycast(at + Vector3.up * 5f, Vector3.down, out var hit, 50f, HelperFunctions.terrainMapMask);
        hit.point = at;
        HammerClimbingSpike(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HammerClimbingSpike(RaycastHit hit)
    {
        var slot = currentClimbingSpikeItemSlot;
        if (slot == null || slot.IsEmpty()) return;
        var spike = slot.prefab.GetComponent<ClimbingSpikeComponent>();
        if (spike != null && spike.climbingSpikePrefab != null && PhotonNetwork.IsMasterClient)
            PhotonNetwork.Instantiate(spike.climbingSpikePrefab.name, hit.point, Quaternion.identity);
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slot.itemSlotID) EquipSlot(Optionable<byte>.None);
        character.player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID));
        currentClimbingSpikeItemSlot = null;
    }

    private void Update()
    {
        if (character == null || !character.IsLocal) return;
        DoSwitching();
        UpdateClimbingSpikeUse();
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    public Character character;

    /// <summary>The helping hand: pulls a fallen or hanging scout within reach toward this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reach()
    {
        foreach (var other in Character.AllCharacters)
        {
            if (other == null || other == character || other.data.dead) continue;
            if (Vector3.Distance(other.Center, character.Center) > 4f) continue;
            if (!other.data.isClimbing && other.data.fallSeconds <= 0f) continue;
            other.DragTowards(character.Center, 5f);
        }
    }

    private void FixedUpdate() { if (character != null && character.input != null && character.input.usePrimaryIsPressed && character.data.currentItem == null) Reach(); }
}

public class CharacterBalloons : MonoBehaviour
{
    public Character character;
    public List<TiedBalloon> tiedBalloons = new List<TiedBalloon>();
    // Blank placeholder colours: the stand-in draws nothing.
    public Material[] balloonColors = new[] { "Red", "Yellow", "Blue" }.Select(n => new Material(Shader.Find("Standard")) { name = "Balloon " + n }).ToArray();
    public GameObject popParticle;
    public float balloonFloatAmount = 8f, balloonJumpAmount = 4f;

    public void TieNewBalloon(int colorIndex)
    {
        if (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom) return;
        var go = PhotonNetwork.Instantiate("TiedBalloon", character.Center + Vector3.up, Quaternion.identity);
        if (go == null) return;
        var b = go.GetComponent<TiedBalloon>();
        b.photonView.RPC("RPC_Init", RpcTarget.All, character.photonView.ViewID, colorIndex);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        tiedBalloons.RemoveAll(b => b == null);
        character.refs.movement.balloonFloatMultiplier = 1f;
    }
}

public class TiedBalloon : MonoBehaviourPun
{
    public Renderer balloonRenderer;
    public LineRenderer lr;
    public float popTime = 10f;
    public int colorIndex;
    public Character character;
    private float tiedAt;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Init(int characterViewID, int colorIndex)
    {
        this.colorIndex = colorIndex;
        tiedAt = Time.time;
        character = PhotonView.Find(characterViewID)?.GetComponent<Character>();
        character?.refs.balloons.tiedBalloons.Add(this);
    }

    public void Pop()
    {
        character?.refs.balloons.tiedBalloons.Remove(this);
        PhotonNetwork.Destroy(gameObject);
    }

    private void Update() { if (Time.time - tiedAt > popTime && photonView.IsMine) Pop(); }
}

public class CharacterAnimations : MonoBehaviour
{
    public Character character;
    public float helpArmDistance;

    /// <summary>The help pose reaches out 3.5 units toward the scout being helped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        helpArmDistance = 3.5f;
    }
}
