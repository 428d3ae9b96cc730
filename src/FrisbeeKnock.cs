/*
 * Gives a thrown item a one-shot knockback: Arm stores the Item, opens a four-second window and
 * enables the component, and Update switches it off once the window lapses. Meanwhile
 * OnCollisionEnter pushes back the first qualifying character hit at a relative speed of 4 or
 * more, then disables itself so later hits do nothing.
 */
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// Once armed, a thrown item knocks back the first character it hits hard enough, for a few seconds.
/// </summary>
public class FrisbeeKnock : MonoBehaviour
{
    float until;
    Item item;

    internal void Arm()
    {
        item = GetComponent<Item>();
        until = Time.time + 4f;
        enabled = true;
    }

    void Update()
    {
        if (Time.time > until) enabled = false;
    }

    void OnCollisionEnter(Collision coll)
    {
        // Unity still sends collision callbacks to disabled components, so enabled is checked here
        // along with the time window.
        if (!enabled || item == null || Time.time > until) return;

        Character c = coll.gameObject.GetComponentInParent<Character>();
        if (c == null || c.IsLocal || c.data.dead) return;

        bool cheap = c.isBot || c.isZombie || c.isScoutmaster;
        if (!cheap && !ModConfig.FrisbeeHitsScouts.Value) return;

        float speed = coll.relativeVelocity.magnitude;
        if (speed < 4f) return;

        enabled = false;

        Vector3 away = -coll.relativeVelocity.normalized + Vector3.up * 0.35f;
        Vector3 dir = away.normalized;
        float force = ModConfig.FrisbeeForce.Value * Mathf.Clamp(speed / 15f, 0.5f, 1.5f);

        c.Fall(1.2f, 0f);
        c.AddForceAtPosition(dir * force,
            coll.contacts.Length > 0 ? coll.contacts[0].point : c.Center, 3f);

        Plugin.Log.LogInfo($"Frisbee relic: {item.gameObject.name} knocked back {c.characterName}.");
    }
}
