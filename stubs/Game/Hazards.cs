// Stand-in for the game's hazards (global namespace, Peak): the tornado that catches and throws
// scouts, the Scoutmaster (a plain chase, grab and throw), mushroom zombies and the ritual dagger.
// They can be spawned and steered; the plug-in patches their steps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Tornado : MonoBehaviourPun
{
    public PhotonView view;
    public Transform target;
    public float lifeTime = 60f, force = 20f, range = 10f, captureDistance = 5f, speed = 15f;
    public bool dying;
    public List<Character> caughtCharacters = new List<Character>();
    public List<Character> ignoredCharacters = new List<Character>();
    public Vector3 vel, tornadoPos;
    private float born;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        view = GetComponent<PhotonView>();
        born = Time.time;
        tornadoPos = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!dying && Time.time - born > lifeTime && view != null && view.IsMine) view.RPC(nameof(RPCA_TornadoDie), RpcTarget.All);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (view == null || !view.IsMine) return;
        TargetSelection();
        Movement();
        AttractCharacters();
    }

    /// <summary>Heads for the nearest scout in the open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TargetSelection()
    {
        var nearest = Character.AllCharacters.Where(c => c != null && !c.data.dead && !c.isBot)
            .OrderBy(c => Vector3.Distance(c.Center, transform.position)).FirstOrDefault();
        if (nearest == null) return;
        if (target == null) target = new GameObject("Tornado Target").transform;
        target.position = nearest.Center;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Movement()
    {
        if (target == null) return;
        var to = target.position - transform.position;
        to.y = 0f;
        vel = Vector3.MoveTowards(vel, to.normalized * speed, Time.fixedDeltaTime * 10f);
        transform.position += vel * Time.fixedDeltaTime;
        tornadoPos = transform.position;
    }

    /// <summary>Pulls in scouts within range and catches those within the capture distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttractCharacters()
    {
        foreach (var c in Character.AllCharacters.ToList())
        {
            if (c == null || c.data.dead || ignoredCharacters.Contains(c) || caughtCharacters.Contains(c)) continue;
            float d = HelperFunctions.FlatDistance(c.Center, transform.position);
            if (d > range * transform.localScale.x) continue;
            c.AddForce((transform.position - c.Center).normalized * force);
            if (d < captureDistance) caughtCharacters.Add(c);
        }
        foreach (var c in caughtCharacters) if (c != null) c.WarpPlayerRPC(transform.position + Vector3.up * 5f, false);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ThrowPlayer(int targetView)
    {
        var c = PhotonView.Find(targetView)?.GetComponent<Character>();
        if (c == null) return;
        caughtCharacters.Remove(c);
        c.AddForce(Vector3.up * force * 2f);
        c.Fall(2f);
    }

    [PunRPC]
    public void RPCA_TornadoDie()
    {
        dying = true;
        if (view != null && view.IsMine) PhotonNetwork.Destroy(gameObject);
    }
}

/// <summary>
/// The Scoutmaster: a bot scout that walks to his target (sprinting when far), grabs them within
/// reach and throws them; far off, he teleports closer. Each step is a method of its own so the
/// blood moon's rules can patch it.
/// </summary>
public class Scoutmaster : MonoBehaviourPun
{
    public Character character;
    public Character currentTarget;
    /// <summary>Who has seen him since he last appeared.</summary>
    public Character discovered;
    public float targetForcedUntil, chillForSeconds, throwForce = 30f, grabDistance = 2f, sprintDistance = 30f,
        teleportDistance = 150f, walkSpeed = 4f, sprintSpeed = 8f;
    public bool isThrowing;
    /// <summary>The fear screech under his static, and the static a scout looking at him sees.</summary>
    public AudioSource fearScreech;
    public float staticAmount;
    public PhotonView view => photonView;
    public bool targetForced => Time.time < targetForcedUntil;

    public static bool GetPrimaryScoutmaster(out Scoutmaster scoutmaster)
    {
        scoutmaster = FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None).FirstOrDefault();
        return scoutmaster != null;
    }

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) { character.isBot = character.isScoutmaster = true; character.data.isScoutmaster = true; }
        fearScreech = gameObject.AddComponent<AudioSource>();
        fearScreech.clip = AudioClip.Create("Scoutmaster Screech", 44100, 1, 44100, false);
        fearScreech.loop = true;
    }

    [PunRPC]
    public void RPCA_SetCurrentTarget(int targetViewID, float forceForTime)
    {
        currentTarget = targetViewID < 0 ? null : PhotonView.Find(targetViewID)?.GetComponent<Character>();
        targetForcedUntil = currentTarget != null && forceForTime > 0f ? Time.time + forceForTime : 0f;
    }

    private static bool Sees(Character scout, Character him) =>
        Vector3.Angle(scout.data.lookDirection, him.Center - scout.Head) < 70f
        && HelperFunctions.LineCheck(scout.Head, him.Center, HelperFunctions.LayerType.TerrainMap).transform == null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var me = Character.localCharacter;
        staticAmount = me != null && character != null && Sees(me, character) ? 0.3f : 0f;
        if (!photonView.IsMine || character == null || isThrowing) return;
        if (chillForSeconds > 0f) { chillForSeconds -= Time.deltaTime; return; }
        if (currentTarget == null || currentTarget.data.dead) return;
        if (discovered == null && Sees(currentTarget, character)) discovered = currentTarget;
        if (character.data.grabbedPlayer != null) { StartCoroutine(Throw()); return; }
        float distance = Vector3.Distance(character.Center, currentTarget.Center);
        if (distance > teleportDistance) Teleport(currentTarget, 80f * 0.625f, 112f * 0.625f);
        else if (distance <= grabDistance) TryGrab(currentTarget);
        else Chase(currentTarget, distance > sprintDistance);
    }

    /// <summary>Appears somewhere between the two distances from the target, behind their back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Character target, float minDistance, float maxDistance)
    {
        var back = -target.data.lookDirection_Flat;
        var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-60f, 60f), 0f) * back;
        var spot = target.Center + dir * UnityEngine.Random.Range(minDistance, maxDistance);
        if (Physics.Raycast(spot + Vector3.up * 50f, Vector3.down, out var hit, 200f, HelperFunctions.terrainMapMask)) spot = hit.point + Vector3.up;
        view.RPC("WarpPlayerRPC", RpcTarget.All, spot, false);
        discovered = null;
    }

    /// <summary>Walks (or sprints) toward the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Chase(Character target, bool sprint)
    {
        var to = target.Center - character.Center;
        to.y = 0f;
        float speed = character.refs.movement.movementModifier * (sprint ? sprintSpeed : walkSpeed);
        character.transform.position += to.normalized * Mathf.Min(to.magnitude, speed * Time.deltaTime);
        character.data.lookDirection = to.normalized;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGrab(Character target)
    {
        if (target == null || target.data.dead || character.data.grabbedPlayer != null) return false;
        character.data.grabbedPlayer = target;
        character.data.grabJoint = character.gameObject.AddComponent<Joint>();
        target.data.isCarried = true;
        return true;
    }

    /// <summary>Holds the prey a moment, then throws them.</summary>
    public IEnumerator Throw()
    {
        isThrowing = true;
        yield return new WaitForSeconds(1f);
        var prey = character.data.grabbedPlayer;
        if (prey != null)
        {
            character.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
            ThrowPlayer(prey);
        }
        isThrowing = false;
        chillForSeconds = 2f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ThrowPlayer(Character prey)
    {
        var dir = (character.data.lookDirection_Flat + Vector3.up).normalized;
        prey.AddForce(dir * throwForce);
        prey.Fall(3f);
        prey.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.25f);
    }
}

public class MushroomZombie : MonoBehaviourPun
{
    public enum State { Asleep, WakingUp, Chasing, Lunging, Dead }
    public State currentState = State.Asleep;
    public Character character;
    public Character currentTarget;
    public float initialWakeUpTime = 2f, chaseTimeBeforeSprint = 3f, zombieSprintDistance = 10f, zombieLungeDistance = 4f,
        lungeTime = 1f, lungeRecoveryTime = 5f, biteStunTime = 8f;
    private float targetUntil, stateSince, restUntil;
    private const float WalkSpeed = 3f, SprintSpeed = 6f, BiteReach = 1f, LungeKnockdown = 3f;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) { character.isBot = true; character.isZombie = true; }
    }

    public void WakeUpFromSleep() { if (currentState == State.Asleep) Enter(State.WakingUp); }

    private void Enter(State state) { currentState = state; stateSince = Time.time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetIsValid(Character target) => target != null && !target.data.dead && !target.isBot;

    public void SetCurrentTarget(Character target, float forTime)
    {
        currentTarget = TargetIsValid(target) ? target : null;
        targetUntil = Time.time + forTime;
    }

    public void DestroyZombie()
    {
        currentState = State.Dead;
        PhotonNetwork.Destroy(gameObject);
    }

    /// <summary>
    /// Wakes up over initialWakeUpTime, then chases its target: walking, sprinting once it has chased for
    /// chaseTimeBeforeSprint within zombieSprintDistance, and lunging from zombieLungeDistance for lungeTime.
    /// After a lunge that bites its target the zombie lies down for biteStunTime, after one that misses for a
    /// few seconds, and rests lungeRecoveryTime before lunging again. A knocked-down zombie does not move.
    /// </summary>
    private void Update()
    {
        if (character == null || !photonView.IsMine) return;
        if (currentState == State.WakingUp && Time.time - stateSince >= initialWakeUpTime) Enter(State.Chasing);
        if (currentState != State.Chasing && currentState != State.Lunging) return;
        if (currentTarget != null && !TargetIsValid(currentTarget)) currentTarget = null;
        if (currentTarget == null || character.data.fallSeconds > 0f) return;
        var to = currentTarget.Center - character.Center;
        to.y = 0f;
        float dist = to.magnitude;
        if (currentState == State.Lunging)
        {
            if (dist <= BiteReach)
            {
                currentTarget.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Spores, 0.1f);
                EndLunge(biteStunTime);
                return;
            }
            if (Time.time - stateSince >= lungeTime) { EndLunge(LungeKnockdown); return; }
            character.transform.position += to.normalized * Mathf.Min(dist, zombieLungeDistance / Mathf.Max(0.1f, lungeTime) * 1.5f * Time.deltaTime);
            return;
        }
        if (dist <= zombieLungeDistance && Time.time >= restUntil) { Enter(State.Lunging); return; }
        bool sprint = Time.time - stateSince >= chaseTimeBeforeSprint && dist <= zombieSprintDistance;
        character.transform.position += to.normalized * Mathf.Min(dist, (sprint ? SprintSpeed : WalkSpeed) * Time.deltaTime);
    }

    private void EndLunge(float knockdown)
    {
        character.Fall(knockdown);
        restUntil = Time.time + lungeRecoveryTime;
        Enter(State.Chasing);
    }
}

public class MushroomZombieSpawner : MonoBehaviour { public MushroomZombie mushroomZombiePrefab; }

namespace Peak
{
    /// <summary>The ritual dagger: feeding a scout to it kills them and buffs everyone else.</summary>
    public class RitualDaggerFeedBehavior : MonoBehaviourPun
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FeederAction(Character feeder, Character fedCharacter)
        {
            if (fedCharacter == null) return;
            fedCharacter.photonView.RPC("RPCA_Die", RpcTarget.All, fedCharacter.Center);
            photonView.RPC(nameof(RPC_RitualDaggerBuff), RpcTarget.All, fedCharacter.photonView.ViewID);
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_RitualDaggerBuff(int excludeID)
        {
            foreach (var c in Character.AllCharacters)
                if (c != null && c.photonView.ViewID != excludeID && !c.data.dead)
                    c.refs.afflictions.AddAffliction(new Peak.Afflictions.Affliction_InfiniteStamina(10f));
        }
    }
}
