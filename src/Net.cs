/*
 * Carries the mod's cross-player messages over Photon custom events. Each static sender packs its
 * arguments into an object[] in a fixed order and raises a reliable event to everyone, to everyone
 * else, to the master client, or to one actor. OnEvent, which runs on every client, switches on
 * the event code and unpacks by index, so a sender and its case must agree on both order and
 * types. Several senders act locally instead of sending when there is no room or the caller is
 * already the host. The same component also reloads room state on join and on property updates,
 * and polls pitons and sugar rush four times a second.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace PeakRoguelike
{
    internal class Net : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        /// <summary>
        /// Event codes must be unique bytes; the sender and the OnEvent case use the same constant,
        /// and Photon reserves codes 200 and above for its own use.
        /// </summary>
        const byte RescueHealEvent = 168;
        const byte BingBongEvent = 169;
        const byte SupplyDropEvent = 170;
        const byte AuraEvent = 171;
        const byte PitonBrittleEvent = 172;
        const byte PitonBreakEvent = 173;
        const byte PitonStartEvent = 174;
        const byte PitonCrackEvent = 175;
        const byte RopeSnapEvent = 176;
        const byte SpawnItemEvent = 177;
        const byte BlessingEvent = 178;
        const byte HuntEvent = 179;
        const byte TornadoTargetEvent = 180;
        const byte MeteorEvent = 181;
        const byte BloodMoonDevEvent = 182;
        const byte MealShareEvent = 183;
        const byte DarkRiteEvent = 184;
        const byte VeilEvent = 185;
        const byte SkullCopiesEvent = 186;
        const byte RelicFedEvent = 187;
        const byte RelicShareEvent = 188;
        const byte ToolUsedEvent = 189;
        const byte PlacedEvent = 190;
        const byte StackSpentEvent = 191;
        const byte SharedRelicEvent = 192;
        const byte SharedDoneEvent = 193;
        const byte CureAllSplashEvent = 194;
        const byte PandoraRollEvent = 195;
        const byte XpFedEvent = 196;
        const byte DeathDropEvent = 197;
        /// <summary>
        /// Time.time of the next poll, pushed forward 0.25 seconds each time Update runs the poll.
        /// </summary>
        float nextPoll;

        /// <summary>
        /// Builds a hidden, persistent host object so OnEvent and the room callbacks keep arriving
        /// across scene loads.
        /// </summary>
        internal static void Install()
        {
            var host = new GameObject("PEAK Roguelike - Net");
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<Net>();
        }

        /// <summary>
        /// Does nothing outside a room, so callers that also need an offline effect must apply it
        /// themselves. All events are reliable, and the default All includes the sender.
        /// </summary>
        static void Send(byte code, object[] content, ReceiverGroup to = ReceiverGroup.All)
        {
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { Receivers = to }, SendOptions.SendReliable);
        }

        public static void Aura(AuraKind kind, Vector3 origin, float radius)
        {
            // Others means the caster gets no event back; the kind goes as a byte and is cast back
            // to AuraKind on arrival.
            Send(AuraEvent, new object[] { (byte)kind, origin, radius }, ReceiverGroup.Others);
        }

        // Anyone's bingbong reaching for your supplies or your medicine.
        public static void Bing(int actor, int kind, object payload)
        {
            // The payload order is sender actor, kind, then payload, which is the order
            // BingBongPranks.Receive reads.
            SendTo(actor, BingBongEvent, new object[] { Me, kind, payload });
        }

        // Mantle - brittle pitons everywhere. Everyone, including the
        // host, runs the same smash, so one climber hooking can't strand
        // someone climbing on the host's screen.
        public static void MarkBrittlePiton(Vector3 pos, float hangSeconds)
        {
            // Sent with the default All, so the sending client also marks the piton through
            // OnEvent, just as every other client does.
            Send(PitonBrittleEvent, new object[] { pos, hangSeconds });
        }

        public static void BreakPiton(Vector3 pos)
        {
            // Sent to All as well, so the break runs on every client, including the sender.
            Send(PitonBreakEvent, new object[] { pos });
        }

        public static void StartBreakPiton(Vector3 pos)
        {
            Send(PitonStartEvent, new object[] { pos });
        }

        // A brittle piton's few seconds are up: play the crack warning.
        public static void CrackPiton(Vector3 pos)
        {
            Send(PitonCrackEvent, new object[] { pos });
        }

        // Blessed Brat's greed will take a rope - the snap has to show
        // where someone else is standing too.
        public static void SnapRope(int ropeViewId)
        {
            Send(RopeSnapEvent, new object[] { ropeViewId }, ReceiverGroup.All);
        }

        // The Forge melds a relic by eating an item somebody toted - the
        // host still owns that item, wherever the scout was standing, so
        // that's the call that has to say it's gone.
        public static void StackSpent(int itemViewId, int consumerViewId)
        {
            // Sent to All with the item and consumer view IDs, which Stacks.Spent reads back in
            // that order.
            Send(StackSpentEvent, new object[] { itemViewId, consumerViewId });
        }

        public static void DeathDrop(int[] gems)
        {
            // Offline or as host, the drop is handled directly; any other client forwards its
            // actor number and gems to the master client.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) DeathDrops.Received(Me, gems);
            else Send(DeathDropEvent, new object[] { Me, gems }, ReceiverGroup.MasterClient);
        }

        public static void SpawnItem(string prefabName, Vector3 pos)
        {
            // Only the master client creates the room item, and the receiver repeats that check.
            Send(SpawnItemEvent, new object[] { prefabName, pos }, ReceiverGroup.MasterClient);
        }

        public static void SupplyDrop(Vector3 at, Vector3 look, string caller)
        {
            // A scout's end of the wire - the host drops the crate and
            // lights the whole hike.
            Send(SupplyDropEvent, new object[] { at, look, caller }, ReceiverGroup.MasterClient);
        }

        public static void Bless(int statueViewId, bool revive = false)
        {
            // Every scout is told who used it - the toast is how the
            // brat's blessing stays a surprise; a curse is nobody's
            // visit - so its costs wait for the bash that lands it.
            Send(BlessingEvent, new object[] { statueViewId, revive }, ReceiverGroup.All);
        }

        public static void RelicTaken(float huntSeconds, string binder, RelicGem gem, bool share, bool moon)
        {
            // Everyone's taken at once - the Forge is a photon grab for
            // all of them, and a synced one only needs to be bound by
            // one of them. The shared roll powers the join offer and
            // the hike's stinger on every scout.
            Send(HuntEvent, new object[] { huntSeconds, binder, (int)gem, Me, share, moon }, ReceiverGroup.All);
        }

        public static void SharedRelic(RelicGem gem, int binderActor)
        {
            // The host's roll reaches everyone - the scouts who were
            // deciding the clock carry it anyway.
            Send(SharedRelicEvent, new object[] { (int)gem, binderActor }, ReceiverGroup.All);
        }

        public static void SharedDone()
        {
            // One scout deciding from the statue speaks for the party -
            // the host may already carry the ticket.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) BloodMoon.SharedDone(Me);
            else Send(SharedDoneEvent, new object[] { Me }, ReceiverGroup.MasterClient);
        }

        public static void TornadoTarget(int viewId, Vector3 pos)
        {
            // Pairs a view ID with a position, and BloodTornado.SetTarget reads them in that order
            // on every client.
            Send(TornadoTargetEvent, new object[] { viewId, pos });
        }

        public static void Meteors(float[] pack)
        {
            Send(MeteorEvent, new object[] { pack });
        }

        public static void DevBloodMoon(int tier)
        {
            // Only the master client starts the dev blood moon; the receiving case checks for
            // that.
            Send(BloodMoonDevEvent, new object[] { tier }, ReceiverGroup.MasterClient);
        }

        public static void ShareMeal(Vector3 origin, float radius, float amount)
        {
            // A zero or negative amount sends nothing.
            if (amount <= 0f) return;
            Send(MealShareEvent, new object[] { origin, radius, amount }, ReceiverGroup.Others);
        }

        public static void CureAllSplash(Vector3 at, float radius)
        {
            // In a room it is sent to All, so the caster also lands the splash through OnEvent and
            // applies it exactly once; offline it is applied directly.
            if (PhotonNetwork.InRoom) Send(CureAllSplashEvent, new object[] { at, radius }, ReceiverGroup.All);
            else Medicine.ReceiveSplash(at, radius);
        }

        public static void PandoraRoll(Vector3 at, float radius, float[] roll, float stamina)
        {
            // Everyone lands their own heal and their own bad luck.
            Send(PandoraRollEvent, new object[] { at, radius, roll, stamina }, ReceiverGroup.Others);
        }

        public static void DarkRite(string who)
        {
            // The host runs the rite directly; anyone else forwards the name to the master client.
            if (PhotonNetwork.IsMasterClient) BloodMoon.DarkRite(who);
            else Send(DarkRiteEvent, new object[] { who }, ReceiverGroup.MasterClient);
        }

        public static void Veil(float seconds)
        {
            // A zero or negative duration is ignored.
            if (seconds <= 0f) return;
            // When there is no local player, the actor number falls back to 0.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) Squad.Veil(PhotonNetwork.LocalPlayer?.ActorNumber ?? 0, seconds);
            else Send(VeilEvent, new object[] { PhotonNetwork.LocalPlayer.ActorNumber, seconds }, ReceiverGroup.MasterClient);
        }

        public static void SkullCopies(string who, string relics)
        {
            // Others, so the scout who sends the skull copies gets no echo of them.
            Send(SkullCopiesEvent, new object[] { who, relics }, ReceiverGroup.Others);
        }

        /// <summary>
        /// Evaluates to -1 when there is no local player, for example outside a session.
        /// </summary>
        static int Me => PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;

        // One scout, on the wire - not a room-wide announcement - for
        // the ones whose news isn't everybody's.
        static void SendTo(int actor, byte code, object[] content)
        {
            if (!PhotonNetwork.InRoom) return;
            // TargetActors delivers to that one actor only, unlike the group-based Send.
            PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }

        public static void RelicFed(int feederActor, bool food, bool healing, bool down)
        {
            // Whether they ate for food or for healing IS the difference -
            // their meals go either into the waffle counter or the heart
            // counter - so it says which. And when it topped them right off
            // (down) the scout is told, so their due can be sent alongside
            // instead of going back and forth a heal at a time.
            SendTo(feederActor, RelicFedEvent, new object[] { Me, food, healing, down });
        }

        // Mercy feeds them by FEEDING - real XP handed straight in, so a
        // teammate's level is tallied the honest way, by the host.
        public static void XpFed(int feederActor, int xp)
        {
            // The XP amount goes in the second entry; the receiving case reads only that entry.
            SendTo(feederActor, XpFedEvent, new object[] { Me, xp });
        }

        public static void RelicShare(int actor, RelicGem gem)
        {
            // Dittoing a relic is keeping a second - the old moon-style
            // "give it back" told the duplicate to leave the pack, but the
            // copy still counted and carried its full effect.
            SendTo(actor, RelicShareEvent, new object[] { Me, (int)gem });
        }

        public static void ToolUsed(int placerActor)
        {
            // Only the placer's client hears about it, with the user's actor number as the
            // payload.
            SendTo(placerActor, ToolUsedEvent, new object[] { Me });
        }

        public static void RescueHeal(int targetActor)
        {
            // Just the one scout's heart - the rest of the party didn't
            // band up in their pack for this.
            SendTo(targetActor, RescueHealEvent, new object[] { Me });
        }

        public static void Placed(Vector3 pos, int actor)
        {
            // One scout may have carried tools in and put them down in
            // the host's game - their own relics are the ones who need
            // to know, so their wares follow the marker.
            ToolRelics.AddPlacement(pos, actor);
            Send(PlacedEvent, new object[] { pos, actor }, ReceiverGroup.Others);
        }

        public override void OnJoinedRoom()
        {
            // First thing back - a scout who shelved a kit goes straight
            // for the way up now, not onto the hub raft where they'd
            // have to walk all the way to the right door again.
            try { Kit.Joined(); }
            catch (Exception e) { Plugin.Log.LogError($"Kit: couldn't check for a kit to bring back: {e}"); }
            RunState.Republish();
            SugarRush.LoadFromRoom();
        }

        public override void OnRoomPropertiesUpdate(Hashtable changed)
        {
            // Reloads sugar rush whenever any room property changes, whichever key it was.
            SugarRush.LoadFromRoom();
        }

        private void Update()
        {
            if (Time.time < nextPoll) return;
            // Throttles the poll to four times a second rather than once per frame.
            nextPoll = Time.time + 0.25f;
            BrittlePiton.Poll();
            SugarRush.PollExpected();
        }

        public void OnEvent(EventData e)
        {
            try
            {
                // OnEvent sees every event raised in the room; codes not listed here fall through
                // the switch and are ignored.
                switch (e.Code)
                {
                    case AuraEvent:
                        {
                            var d = (object[])e.CustomData;
                            ReceiveAura((AuraKind)(byte)d[0], (Vector3)d[1], (float)d[2]);
                            break;
                        }

                    case PitonBrittleEvent:
                        {
                            var d = (object[])e.CustomData;
                            BrittlePiton.Mark((Vector3)d[0], (float)d[1]);
                            break;
                        }

                    case PitonBreakEvent:
                        {
                            var d = (object[])e.CustomData;
                            BrittlePiton.Break((Vector3)d[0]);
                            break;
                        }

                    case PitonStartEvent:
                        {
                            var d = (object[])e.CustomData;
                            BrittlePiton.StartBreaking((Vector3)d[0]);
                            break;
                        }

                    case PitonCrackEvent:
                        {
                            var d = (object[])e.CustomData;
                            BrittlePiton.Crack((Vector3)d[0]);
                            break;
                        }

                    case RopeSnapEvent:
                        {
                            var d = (object[])e.CustomData;
                            RopeSnapFx.Play((int)d[0]);
                            break;
                        }

                    case SpawnItemEvent:
                        {
                            var d = (object[])e.CustomData;
                            // Only the master client spawns room items, so a stray copy of this
                            // event on any other client does nothing.
                            if (!PhotonNetwork.IsMasterClient) break;
                            PhotonNetwork.InstantiateItemRoom((string)d[0], (Vector3)d[1], Quaternion.identity);
                            break;
                        }

                    case BingBongEvent:
                        {
                            var d = (object[])e.CustomData;
                            BingBongPranks.Receive((int)d[0], (int)d[1], d[2]);
                            break;
                        }

                    case SupplyDropEvent:
                        {
                            var d = (object[])e.CustomData;
                            if (!PhotonNetwork.IsMasterClient) break;
                            PeakRoguelike.SupplyDrop.FlareDrop((Vector3)d[0], (Vector3)d[1], (string)d[2]);
                            break;
                        }

                    case BlessingEvent:
                        {
                            var d = (object[])e.CustomData;
                            // The length guard makes an older, shorter payload read as no revive.
                            Blessing.FromStatue((int)d[0], d.Length > 1 && (bool)d[1]);
                            break;
                        }

                    case HuntEvent:
                        {
                            var d = (object[])e.CustomData;
                            // The length guards let shorter payloads through; a missing share or
                            // moon flag reads as false.
                            var forWhom = d.Length > 4 && (bool)d[4];
                            var moon = d.Length > 5 && (bool)d[5];
                            // Old builds only told the tier.
                            if (d.Length > 3 && forWhom) BloodMoon.ShareRelic((RelicGem)(int)d[2], (int)d[3], moon);
                            // With moon set and the BloodMoon option on, the relic goes to
                            // BloodMoon; otherwise a positive duration starts a hunt. For example,
                            // moon true, option off and 30 seconds calls ScoutmasterHunt.Begin(30,
                            // binder).
                            if (moon && ModConfig.BloodMoon.Value) BloodMoon.RelicTaken((string)d[1]);
                            else if (moon && (float)d[0] > 0f) ScoutmasterHunt.Begin((float)d[0], (string)d[1]);
                            break;
                        }

                    case SharedRelicEvent:
                        {
                            var d = (object[])e.CustomData;
                            Relics.ReceiveSharedOffer((RelicGem)(int)d[0], (int)d[1]);
                            break;
                        }

                    case SharedDoneEvent:
                        {
                            var d = (object[])e.CustomData;
                            // Only the host tallies a shared decision; every other client drops
                            // this event.
                            if (PhotonNetwork.IsMasterClient) BloodMoon.SharedDone((int)d[0]);
                            break;
                        }

                    case TornadoTargetEvent:
                        {
                            var d = (object[])e.CustomData;
                            BloodTornado.SetTarget((int)d[0], (Vector3)d[1]);
                            break;
                        }

                    case MeteorEvent:
                        {
                            var d = (object[])e.CustomData;
                            PeakRoguelike.Meteors.Receive((float[])d[0]);
                            break;
                        }

                    case BloodMoonDevEvent:
                        {
                            var d = (object[])e.CustomData;
                            if (!PhotonNetwork.IsMasterClient) break;
                            // Reaches BloodMoon.DevStart only on the master client, with the tier
                            // as an int.
                            BloodMoon.DevStart((int)d[0]);
                            break;
                        }

                    case DarkRiteEvent:
                        {
                            var d = (object[])e.CustomData;
                            if (!PhotonNetwork.IsMasterClient) break;
                            BloodMoon.DarkRite((string)d[0]);
                            break;
                        }

                    case VeilEvent:
                        {
                            var d = (object[])e.CustomData;
                            if (!PhotonNetwork.IsMasterClient) break;
                            // Only the host records veils, keyed by the sender's actor number.
                            Squad.Veil((int)d[0], (float)d[1]);
                            break;
                        }

                    case SkullCopiesEvent:
                        {
                            var d = (object[])e.CustomData;
                            Relics.ReceiveSkullCopies((string)d[0], (string)d[1]);
                            break;
                        }

                    case DeathDropEvent:
                        {
                            var d = (object[])e.CustomData;
                            if (!PhotonNetwork.IsMasterClient) break;
                            // Only the host collects death drops, using the sender's actor number
                            // and the gem IDs.
                            DeathDrops.Received((int)d[0], (int[])d[1]);
                            break;
                        }

                    case XpFedEvent:
                        {
                            var d = (object[])e.CustomData;
                            // Only the XP amount is used; the sender's actor number in the first
                            // entry is not read.
                            Xp.ReceiveFed((int)d[1]);
                            break;
                        }

                    case RelicFedEvent:
                        {
                            var d = (object[])e.CustomData;
                            // A payload without the down flag reads it as false.
                            Relics.ReceiveFed((int)d[0], (bool)d[1], (bool)d[2], d.Length > 3 && (bool)d[3]);
                            break;
                        }

                    case RelicShareEvent:
                        {
                            var d = (object[])e.CustomData;
                            Relics.ReceiveShare((int)d[0], (RelicGem)(int)d[1]);
                            break;
                        }

                    case RescueHealEvent:
                        {
                            var d = (object[])e.CustomData;
                            Badges.ReceiveRescueHeal((int)d[0]);
                            break;
                        }

                    case ToolUsedEvent:
                        {
                            var d = (object[])e.CustomData;
                            Relics.ReceiveToolUsed((int)d[0]);
                            break;
                        }

                    case StackSpentEvent:
                        {
                            var d = (object[])e.CustomData;
                            // Item view ID first, consumer view ID second, matching the order
                            // StackSpent packed them.
                            Stacks.Spent((int)d[0], (int)d[1]);
                            break;
                        }

                    case PlacedEvent:
                        {
                            var d = (object[])e.CustomData;
                            // Arrives only on other clients, since Placed already recorded the
                            // placement locally before sending.
                            ToolRelics.AddPlacement((Vector3)d[0], (int)d[1]);
                            break;
                        }

                    case CureAllSplashEvent:
                        {
                            var d = (object[])e.CustomData;
                            Medicine.ReceiveSplash((Vector3)d[0], (float)d[1]);
                            break;
                        }

                    case PandoraRollEvent:
                        {
                            var d = (object[])e.CustomData;
                            Medicine.ReceiveRoll((Vector3)d[0], (float)d[1], (float[])d[2], (float)d[3]);
                            break;
                        }

                    case MealShareEvent:
                        {
                            var d = (object[])e.CustomData;
                            Suns.ReceiveShare((Vector3)d[0], (float)d[1], (float)d[2]);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // A bad cast or a failing handler is logged with the event's code and swallowed,
                // so one bad event cannot stop the processing of later ones.
                Plugin.Log.LogWarning($"Bad network event {e.Code}: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies only to the local character, and only when it is alive and its Center lies
        /// within radius of the origin; for example, 5 m away with a radius of 4 does nothing.
        /// </summary>
        static void ReceiveAura(AuraKind kind, Vector3 origin, float radius)
        {
            var me = Character.localCharacter;
            if (me == null || me.data.dead) return;
            if (Vector3.Distance(me.Center, origin) > radius) return;

            var afflictions = me.refs.afflictions;
            switch (kind)
            {
                case AuraKind.Siphon:
                    // Siphon lowers both injury and poison by 0.25 each.
                    afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.25f);
                    afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.25f);
                    break;
                case AuraKind.TraumaKit:
                    // TraumaKit lowers only injury, by 0.35.
                    afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.35f);
                    break;
                case AuraKind.Purge:
                    // Purge clears every status through the game's own ClearAllStatus call.
                    afflictions.ClearAllStatus(true, true);
                    break;
            }
        }
    }
}
