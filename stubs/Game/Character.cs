// Stand-in for the game's scouts (global namespace): Character with its data and parts, afflictions
// (statuses that add and clamp), stamina, plain movement on the flat world, climbing, grabbing,
// balloons and input. The game's own moments call these methods, which the plug-in patches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum BodypartType { Hip, Torso, Head, Hand_L, Hand_R, Foot_L, Foot_R }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    private Rigidbody rig;
    public Rigidbody Rig => rig != null ? rig : (rig = GetComponent<Rigidbody>());
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
}

[Serializable]
public class CustomizationRefs
{
    public Renderer[] stoneRenderers = Array.Empty<Renderer>();
}

public class CharacterCustomization : MonoBehaviour
{
    public CustomizationRefs refs = new CustomizationRefs();
    public Color PlayerColor = new Color(0.9f, 0.5f, 0.2f);
}

public class CharacterData : MonoBehaviour
{
    public bool dead, passedOut, fullyPassedOut, fullyConscious = true, isGrounded = true, isClimbing, isRopeClimbing,
        isVineClimbing, isCarried, isSkeleton, isInvincible, isScoutmaster, wearingSunscreen, isJumping;
    public Vector3 groundNormal = Vector3.up;
    public float outOfStaminaFor;
    public bool isClimbingAnything => isClimbing || isRopeClimbing || isVineClimbing;
    public float sinceGrounded, fallSeconds, extraStamina, currentStamina = 1f, sinceDied, staminaDelta, lastConsumedItem;
    public int petrifyAmount;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat { get { var v = lookDirection; v.y = 0; return v.sqrMagnitude > 0 ? v.normalized : Vector3.forward; } }
    public Vector3 avarageVelocity;
    public Item currentItem, currentStickyItem;
    public Character grabbedPlayer, carriedPlayer;
    public Joint grabJoint;
    public Rope heldRope;
    public Guid guid = Guid.NewGuid();
}

public class Joint : Component { }

[Serializable]
public class CharacterRefs
{
    public PhotonView view;
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
    public CharacterClimbing climbing;
    public CharacterRopeHandling ropeHandling;
    public CharacterVineClimbing vineClimbing;
    public CharacterItems items;
    public CharacterGrabbing grabbing;
    public CharacterBalloons balloons;
    public CharacterAnimations animations;
    public CharacterRagdoll ragdoll;
    public CharacterCustomization customization;
    public Transform hip, head;
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static Character observedCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public string characterName = "Scout";
    public bool isBot, isZombie, isScoutmaster, warping;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data;
    public CharacterInput input;
    public Player player;

    public bool IsLocal => photonView == null || photonView.IsMine;
    public Vector3 Center => refs.hip != null ? refs.hip.position : transform.position;
    public Vector3 Head => refs.head != null ? refs.head.position : Center + Vector3.up * 0.8f;
    public float GetMaxStamina() => Mathf.Max(0f, 1f - refs.afflictions.statusSum);
    public float GetTotalStamina() => data.currentStamina + data.extraStamina;

    /// <summary>Builds a scout's body (inactive): the parts, data and refs its systems read.</summary>
    public static Character Build(string name)
    {
        var go = new GameObject("Character [" + name + "]");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("Character");
        var view = go.AddComponent<PhotonView>();
        var c = go.AddComponent<Character>();
        c.characterName = name;
        c.data = go.AddComponent<CharacterData>();
        c.input = go.AddComponent<CharacterInput>();
        c.refs.view = view;
        c.refs.afflictions = go.AddComponent<CharacterAfflictions>();
        c.refs.movement = go.AddComponent<CharacterMovement>();
        c.refs.movement.boostPlayer = new[] { GameData.Sfx("Au_Boost") };
        c.refs.afflictions.fullPetrifySFX = GameData.Sfx("Au_Petrify_Full");
        c.refs.afflictions.injuryPetrify = GameData.Sfx("Au_Petrify_Injury");
        c.refs.climbing = go.AddComponent<CharacterClimbing>();
        c.refs.ropeHandling = go.AddComponent<CharacterRopeHandling>();
        c.refs.vineClimbing = go.AddComponent<CharacterVineClimbing>();
        c.refs.items = go.AddComponent<CharacterItems>();
        c.refs.grabbing = go.AddComponent<CharacterGrabbing>();
        c.refs.balloons = go.AddComponent<CharacterBalloons>();
        c.refs.animations = go.AddComponent<CharacterAnimations>();
        c.refs.ragdoll = go.AddComponent<CharacterRagdoll>();
        c.refs.customization = go.AddComponent<CharacterCustomization>();
        foreach (BodypartType t in new[] { BodypartType.Hip, BodypartType.Head })
        {
            var part = new GameObject(t.ToString());
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = t == BodypartType.Head ? new Vector3(0, 1.6f, 0) : new Vector3(0, 1f, 0);
            var bp = part.AddComponent<Bodypart>();
            bp.partType = t;
            part.AddComponent<Rigidbody>();
            part.AddComponent<CapsuleCollider>();
            c.refs.ragdoll.partList.Add(bp);
            if (t == BodypartType.Hip) c.refs.hip = part.transform; else c.refs.head = part.transform;
        }
        foreach (var comp in go.GetComponents<MonoBehaviour>())
        {
            var f = comp.GetType().GetField("character");
            if (f != null && f.FieldType == typeof(Character)) f.SetValue(comp, c);
        }
        return c;
    }

    /// <summary>A scout in the world, owned by the given actor; the local one is the scout this game plays.</summary>
    public static Character Spawn(string name, Vector3 position, bool local, int owner = 0)
    {
        var c = Build(name);
        c.transform.position = position;
        c.photonView.OwnerActorNr = owner;
        c.photonView.ViewID = PhotonNetwork.AllocateViewID(false);
        if (local) localCharacter = c;
        c.gameObject.SetActive(true);
        return c;
    }

    private void Awake() { if (!AllCharacters.Contains(this)) AllCharacters.Add(this); }
    // The scout this game plays reads its player's keys and mouse each frame.
    private void Update() { if (this == localCharacter) input.Sample(); }
    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    public Bodypart GetBodypart(BodypartType type) => refs.ragdoll.partList.FirstOrDefault(p => p.partType == type) ?? refs.ragdoll.partList.FirstOrDefault();

    public bool CanDoInput() => !data.dead && !data.passedOut && data.fullyConscious;

    public static bool PlayerIsDeadOrDown() => AllCharacters.Any(c => !c.isBot && (c.data.dead || c.data.passedOut));

    public void AddForce(Vector3 force, float minRandom = 1f, float maxRandom = 1f)
    {
        foreach (var p in refs.ragdoll.partList) p.Rig?.AddForce(force * UnityEngine.Random.Range(minRandom, maxRandom), ForceMode.Acceleration);
    }

    public void AddForceAtPosition(Vector3 force, Vector3 position, float radius)
    {
        foreach (var p in refs.ragdoll.partList)
            if (Vector3.Distance(p.transform.position, position) <= radius + 2f) p.Rig?.AddForce(force, ForceMode.Acceleration);
    }

    /// <summary>Knocked over for the given seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fall(float seconds, float screenShake = 0f)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        data.isClimbing = data.isRopeClimbing = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float usage, bool useBonusStamina = true)
    {
        if (usage <= 0f) return;
        if (useBonusStamina && data.extraStamina > 0f)
        {
            float fromExtra = Mathf.Min(usage, data.extraStamina);
            data.extraStamina -= fromExtra;
            usage -= fromExtra;
        }
        data.currentStamina = Mathf.Max(0f, data.currentStamina - usage);
        lastStaminaUse = Time.time;
    }

    // Stamina comes back only once the scout has stopped spending it for a moment.
    private float lastStaminaUse = float.NegativeInfinity;
    private const float StaminaRestSeconds = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStamina(float add) => data.currentStamina = Mathf.Min(GetMaxStamina(), data.currentStamina + add);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddExtraStamina(float add) => data.extraStamina = Mathf.Clamp(data.extraStamina + add, 0f, 1f);

    public void SetExtraStamina(float amount) => data.extraStamina = Mathf.Clamp01(amount);

    /// <summary>Pulls this scout toward a point (a helping hand).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DragTowards(Vector3 target, float force)
    {
        var dir = target - Center;
        foreach (var p in refs.ragdoll.partList) p.Rig?.AddForce(dir.normalized * force, ForceMode.Acceleration);
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        var offset = position - Center;
        transform.position += offset;
        foreach (var p in refs.ragdoll.partList) if (p.Rig != null) p.Rig.velocity = Vector3.zero;
        data.isClimbing = data.isRopeClimbing = data.isVineClimbing = false;
    }

    [PunRPC]
    public void RPCA_Die(Vector3 itemSpawnPoint)
    {
        if (data.dead) return;
        data.dead = true;
        data.passedOut = false;
        data.fullyConscious = false;
        data.sinceDied = 0f;
        refs.items.DropAllItems(true);
        // The whole squad is dead: the run ends on the results screen.
        if (AllCharacters.Where(c => !c.isBot).All(c => c.data.dead)) EndScreen.Show();
    }

    [PunRPC]
    public void RPCA_Revive(bool applyStatus)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.fullyConscious = true;
        data.currentStamina = 1f;
        refs.afflictions.ClearAllStatus(false);
        if (applyStatus) refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f);
    }

    [PunRPC]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus)
    {
        WarpPlayerRPC(position, true);
        RPCA_Revive(applyStatus);
    }

    [PunRPC]
    public void RPCA_PassOut()
    {
        data.passedOut = true;
        data.fullyConscious = false;
    }

    [PunRPC]
    public void RPCA_Fall(float seconds, float screenShake) => Fall(seconds, screenShake);

    [PunRPC]
    public void RPCA_GrabUnattach()
    {
        if (data.grabbedPlayer != null) data.grabbedPlayer.data.isCarried = false;
        data.grabbedPlayer = null;
        data.grabJoint = null;
    }

    [PunRPC]
    public void StopClimbingRpc(float setFall)
    {
        data.isClimbing = false;
        if (setFall > 0f) data.fallSeconds = setFall;
    }

    /// <summary>
    /// This stub moves the scout by integrating the hip's velocity itself and setting
    /// transform.position. In the game, the scout is a physics ragdoll moved by forces on its
    /// parts.
    /// </summary>
    private void FixedUpdate()
    {
        UpdateVariablesFixed();
        float dt = Time.fixedDeltaTime;
        var hip = refs.hip;
        if (hip == null) return;
        var rb = hip.GetComponent<Rigidbody>();
        if (rb == null || rb.isKinematic || data.isClimbingAnything) { data.avarageVelocity = Vector3.zero; return; }
        var v = rb.velocity;
        v += refs.movement.GetGravityForce() * dt;
        v *= 1f - Mathf.Clamp01(refs.movement.drag * dt);
        var pos = transform.position + v * dt;
        // Ground in this stub is the plane y = 0 everywhere, with no colliders or terrain
        // consulted. The game's scouts stand on the level's own geometry.
        if (pos.y <= 0f)
        {
            if (!data.isGrounded) refs.movement.CheckFallDamage();
            pos.y = 0f;
            if (v.y < 0f) v.y = 0f;
            data.isGrounded = true;
        }
        else if (pos.y > 0.05f) data.isGrounded = false;
        transform.position = pos;
        rb.velocity = v;
        foreach (var p in refs.ragdoll.partList) if (p.Rig != null && p.Rig != rb) p.Rig.velocity = v;
        data.avarageVelocity = v;
    }

    /// <summary>The per-tick bookkeeping: timers, stamina regeneration and passing out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVariablesFixed()
    {
        float dt = Time.fixedDeltaTime;
        if (data.isGrounded) data.sinceGrounded = 0f; else data.sinceGrounded += dt;
        if (data.fallSeconds > 0f) data.fallSeconds = Mathf.Max(0f, data.fallSeconds - dt);
        if (data.dead) { data.sinceDied += dt; return; }
        float max = GetMaxStamina();
        if (data.currentStamina > max) data.currentStamina = max;
        else if (Time.time - lastStaminaUse >= StaminaRestSeconds) data.currentStamina = Mathf.Min(max, data.currentStamina + 0.2f * dt);
        data.outOfStaminaFor = data.currentStamina <= 0f ? data.outOfStaminaFor + dt : 0f;
        if (!data.passedOut && max <= 0f) RPCA_PassOut();
        if (refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) >= 1f && !data.isInvincible) RPCA_Die(Center);
        data.fullyPassedOut = data.passedOut;
    }
}

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public bool jumpIsPressed, jumpWasPressed, sprintIsPressed, sprintToggleIsPressed, pauseWasPressed,
        usePrimaryWasPressed, usePrimaryIsPressed, useSecondaryWasPressed, interactWasPressed,
        selectSlotForwardWasPressed, selectSlotBackwardWasPressed, itemSwitchBlocked;

    /// <summary>Reads the frame's keys and mouse: WASD walk, Shift sprints, Space jumps, E interacts, the left button uses, the right button uses the other way, the wheel switches items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive = true)
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (kb == null || mouse == null) return;
        float Axis(UnityEngine.InputSystem.Key plus, UnityEngine.InputSystem.Key minus) => (kb[plus].isPressed ? 1f : 0f) - (kb[minus].isPressed ? 1f : 0f);
        movementInput = playerMovementActive ? new Vector2(Axis(UnityEngine.InputSystem.Key.D, UnityEngine.InputSystem.Key.A), Axis(UnityEngine.InputSystem.Key.W, UnityEngine.InputSystem.Key.S)) : Vector2.zero;
        sprintIsPressed = kb.leftShiftKey.isPressed;
        jumpIsPressed = kb.spaceKey.isPressed;
        jumpWasPressed = kb.spaceKey.wasPressedThisFrame;
        interactWasPressed = kb.eKey.wasPressedThisFrame;
        usePrimaryIsPressed = mouse.leftButton.isPressed;
        usePrimaryWasPressed = mouse.leftButton.wasPressedThisFrame;
        useSecondaryWasPressed = mouse.rightButton.wasPressedThisFrame;
        float wheel = mouse.scroll.ReadValue().y;
        selectSlotForwardWasPressed = wheel < 0f;
        selectSlotBackwardWasPressed = wheel > 0f;
    }
}

public class CharacterStats : MonoBehaviour
{
    public const float unitsToMeters = 1.6f;
}
