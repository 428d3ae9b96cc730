// Stand-in for the game's item parts (global namespace): the components that make an item a rope,
// piton, lantern, flare, glider, balloon, backpack and so on, each holding the settings the game
// gives it and doing its plain job (a lantern burns its fuel, a rope spool pays out rope).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A part of an item, reading and writing the item's instance data.</summary>
public class ItemComponent : MonoBehaviourPun
{
    private Item owner;
    public Item item => owner != null ? owner : (owner = GetComponent<Item>());
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new() => item.GetData<T>(key);
    public T GetData<T>(DataEntryKey key, Func<T> create) where T : DataEntryValue, new() => item.GetData(key, create);
}

public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType;
    public int slotCount = 4;

    /// <summary>Strapped on from the ground: the pack goes into the back slot.</summary>
    public void Wear(Character who)
    {
        var p = who?.player;
        if (p == null || !p.backpackSlot.IsEmpty()) return;
        p.backpackSlot.SetItem(ItemDatabase.TryGetItem(itemID, out var prefab) ? prefab : this, data);
        p.backpackSlot.backpackType = backpackType;
        PhotonNetwork.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void Interact(Character interactor) => Wear(interactor);
}

public class BackpackReference
{
    public Backpack backpack;
    public static BackpackReference GetFromBackpackItem(Item item) => new BackpackReference { backpack = item as Backpack };
}

public class Lantern : ItemComponent
{
    public bool lit;
    public float fuel, startingFuel = 300f;
    public Light lanternLight;

    private void Awake() => fuel = startingFuel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFuel()
    {
        if (!lit) return;
        fuel = Mathf.Max(0f, fuel - Time.deltaTime);
        GetData<FloatItemData>(DataEntryKey.Fuel).Value = fuel;
        if (fuel <= 0f) lit = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (lit && photonView != null && photonView.IsMine) UpdateFuel();
        if (lanternLight != null) lanternLight.enabled = lit;
    }
}

public class Flare : ItemComponent
{
    public GameObject flareVFXPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightFlare()
    {
        GetData<BoolItemData>(DataEntryKey.FlareActive).Value = true;
        if (flareVFXPrefab != null) UnityEngine.Object.Instantiate(flareVFXPrefab, transform.position, Quaternion.identity);
    }
}

public class RopeSpool : ItemComponent
{
    public bool isAntiRope;
    public float ropeStartFuel = 40f, minSegments = 4f, ropeFuel;
    public Rope rope;
    public GameObject ropePrefab;

    private void Start()
    {
        var f = GetData<FloatItemData>(DataEntryKey.Fuel, () => new FloatItemData { Value = ropeStartFuel });
        ropeFuel = f.Value;
    }

    public float RopeFuel
    {
        get => ropeFuel;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { ropeFuel = value; GetData<FloatItemData>(DataEntryKey.Fuel).Value = value; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    /// <summary>Stand-in's own call: the holder lays the rope out where they stand; the spool makes its rope, then its tier anchors it.</summary>
    public Rope Lay()
    {
        rope = PhotonNetwork.Instantiate(ropePrefab.name, transform.position, Quaternion.identity)?.GetComponent<Rope>();
        GetComponent<RopeTier>()?.SpawnRope();
        return rope;
    }
}

public class RopeShooter : ItemComponent
{
    public float maxLength = 30f, length = 30f;
    public GameObject ropeAnchorWithRopePref;
}

public class RopeTier : ItemComponent
{
    public float castTime = 1f;

    /// <summary>Anchors the rope the spool is laying out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRope()
    {
        var rope = GetComponent<RopeSpool>()?.rope;
        if (rope != null) rope.attachmenState = Rope.ATTACHMENT.anchored;
    }
}

public class Rope : MonoBehaviourPun
{
    public enum ATTACHMENT { unattached, inSpool, anchored }
    public const float MaxSegments = 40f;
    public ATTACHMENT attachmenState = ATTACHMENT.inSpool;
    public float spacing = 0.75f;
    public List<Character> charactersClimbing = new List<Character>();
    public RopeBoneVisualizer ropeBoneVisualizer;
    public float Segments = 10f;
    public List<Transform> GetRopeSegments() => GetComponentsInChildren<Transform>().Where(t => t != transform).ToList();

    /// <summary>Stand-in's own call: a scout takes hold of the rope and climbs it.</summary>
    public void Climb(Character c)
    {
        c.data.isRopeClimbing = true;
        c.data.heldRope = this;
        charactersClimbing.Add(c);
    }
}

public class RopeBoneVisualizer : MonoBehaviour { public Transform StartTransform; }

public class Glider : ItemComponent
{
    public float stamUse = 0.05f, extraOpeningCost = 0.1f, extraYDrag = 0.5f, extraXZDrag = 0.9f, soarForwardForce = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        var c = item?.holderCharacter;
        if (c == null || c.data.isGrounded || item.itemState != ItemState.Held) return;
        c.refs.movement.ApplyGlider(extraYDrag, extraXZDrag, soarForwardForce);
        c.UseStamina(stamUse * Time.fixedDeltaTime);
    }
}

public class Balloon : ItemComponent
{
    public bool isBunch;
    public int colorIndex;
}

public class StatusField : ItemComponent
{
    [Serializable] public class StatusAmount { public CharacterAfflictions.STATUSTYPE type; public float statusAmountPerSecond; }
    public float radius = 5f;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
    public float statusAmountPerSecond = -0.01f;
    public List<StatusAmount> additionalStatuses = new List<StatusAmount>();

    private void Update()
    {
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || Vector3.Distance(c.Center, transform.position) > radius) continue;
            Apply(c, statusType, statusAmountPerSecond);
            foreach (var s in additionalStatuses) Apply(c, s.type, s.statusAmountPerSecond);
        }
    }

    private static void Apply(Character c, CharacterAfflictions.STATUSTYPE t, float perSecond)
    {
        if (perSecond > 0f) c.refs.afflictions.AddStatus(t, perSecond * Time.deltaTime);
        else c.refs.afflictions.SubtractStatus(t, -perSecond * Time.deltaTime, false, true);
    }
}

public class DispelFogField : ItemComponent { public float innerRadius = 3f, outerRadius = 6f; }

public class RescueHook : ItemComponent
{
    public float range = 20f;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_RescueCharacter(PhotonView characterView)
    {
        var c = characterView != null ? characterView.GetComponent<Character>() : null;
        var holder = item?.holderCharacter;
        if (c != null && holder != null) c.WarpPlayerRPC(holder.Center + holder.data.lookDirection_Flat, false);
    }
}

public class ScoutCannon : MonoBehaviourPun
{
    public float launchForce = 50f;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_LaunchTarget(int targetID)
    {
        var c = PhotonView.Find(targetID)?.GetComponent<Character>();
        c?.AddForce((transform.forward + Vector3.up) * launchForce);
    }
}

public class ShittyPiton : MonoBehaviour
{
    public GameObject crack, vfx;
    public SFX_Instance[] cracKSFX = Array.Empty<SFX_Instance>(), breakSFX = Array.Empty<SFX_Instance>();
}

public class ClimbingSpikeComponent : ItemComponent { public GameObject climbingSpikePrefab; }

public class ClimbHandle : MonoBehaviourPun
{
    public Character hanger;
    public bool isPickaxe;
    /// <summary>A scout takes hold of the handle and hangs from it.</summary>
    public void Hang(Character c) { hanger = c; c.data.isClimbing = true; c.data.isGrounded = false; }
    public void Break() { if (hanger != null) hanger.data.isClimbing = false; hanger = null; PhotonNetwork.Destroy(gameObject); }
}

public class Constructable : ItemComponent
{
    public GameObject constructedPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishConstruction()
    {
        var c = item?.holderCharacter;
        if (constructedPrefab != null) PhotonNetwork.Instantiate(constructedPrefab.name, transform.position, Quaternion.identity);
        if (c != null && c.refs.items.currentSelectedSlot.IsSome)
        {
            c.player?.EmptySlot(c.refs.items.currentSelectedSlot);
            c.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
        }
    }
}

/// <summary>A jetpack's tank starts full; the holder's use input burns it (CharacterMovement.TryJetpack).</summary>
public class JetpackItem : ItemComponent
{
    public float startingFuel = 100f;
    private void Start() => GetData(DataEntryKey.Fuel, () => new FloatItemData { Value = startingFuel });
}
public class VineShooter : ItemComponent { public float maxLength = 20f; }
public class Parasol : ItemComponent { public bool isOpen; }
public class ShelfShroom : ItemComponent { }
public class MagicBean : ItemComponent { }
public class CloudFungus : ItemComponent { }
public class Antigrav : ItemComponent { }
public class CompassPointer : MonoBehaviour { public enum CompassType { Normal, Pirate, Warp } public CompassType compassType; }
public class Frisbee : ItemComponent { }
public class MagicBugle : ItemComponent { }
public class BugleSFX : ItemComponent { }
public class ItemTorch : ItemComponent { }
public class ItemCooking : ItemComponent
{
    public enum NetworkedCooking { Cook }
    public int timesCookedLocal;

    [PunRPC]
    public void SyncCookingStateRPC(NetworkedCooking state)
    {
        timesCookedLocal++;
        GetData<IntItemData>(DataEntryKey.CookedAmount).Value++;
    }
}
public class ScoutEffigy : ItemComponent { }
public class Candle : ItemComponent { }
public class CursedSkullVFX : MonoBehaviour { }
public class BingBongShieldWhileHolding : ItemComponent { }
public class BingBong : ItemComponent { }
public class Dynamite : ItemComponent { }
public class ExplosionEffect : MonoBehaviour { }
public class SFX_Instance : ScriptableObject { public AudioClip[] clips = Array.Empty<AudioClip>(); public void Play(Vector3 pos) { } }
