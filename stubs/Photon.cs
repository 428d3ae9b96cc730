// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one in-process
// room. Events and RPCs are delivered at once to the local receivers their target names (as PUN's
// offline mode does); what other players would do is not simulated. Custom properties are stored
// and announced to the callback targets; instantiation goes through the prefab pool.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int capacity) : base(capacity) { }
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }

        public new IEnumerator<System.Collections.DictionaryEntry> GetEnumerator()
        {
            foreach (var pair in (Dictionary<object, object>)this) yield return new System.Collections.DictionaryEntry(pair.Key, pair.Value);
        }
    }

    public enum DeliveryMode { Unreliable, Reliable }
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
        public bool Reliability { get; set; }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
        public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching { DoNotCache = 0, AddToRoomCache = 4, RemoveFromRoomCache = 6 }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers;
        public int[] TargetActors;
        public EventCaching CachingOption;
        public byte InterestGroup;
    }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }
    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }
    public interface IMatchmakingCallbacks
    {
        void OnJoinedRoom();
        void OnLeftRoom();
    }

    public class Player
    {
        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsInactive { get; set; }
        public object TagObject { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        internal Room room;

        /// <summary>
        /// UserId is made up from the actor number here. In PUN it is set by the server or by
        /// authentication.
        /// </summary>
        public Player(string nickName, int actorNumber, bool isLocal) { NickName = nickName; ActorNumber = actorNumber; IsLocal = isLocal; UserId = "user-" + actorNumber; }
        public bool IsMasterClient => room != null ? room.MasterClientId == ActorNumber : IsLocal;

        /// <summary>
        /// Always applies the values and returns true here, ignoring expectedValues. PUN applies a
        /// change guarded by expectedValues only if the server still holds those values.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            var changed = Apply(CustomProperties, propertiesToSet);
            Pun.PhotonNetwork.Announce(t => (t as IInRoomCallbacks)?.OnPlayerPropertiesUpdate(this, changed));
            return true;
        }

        internal static Hashtable Apply(Hashtable into, Hashtable values)
        {
            var changed = new Hashtable();
            foreach (var p in values)
            {
                if (p.Value == null) into.Remove(p.Key); else into[p.Key] = p.Value;
                changed[p.Key] = p.Value;
            }
            return changed;
        }

        public Player Get(int id) => room?.GetPlayer(id);
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class WebFlags { }

    public class Room
    {
        public string Name { get; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; } = new Hashtable();
        public int PlayerCount => Players.Count;
        public int MaxPlayers { get; set; } = 4;
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool IsOffline { get; internal set; }

        public Room(string name) { Name = name; }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out var p) ? p : null;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            var changed = Player.Apply(CustomProperties, propertiesToSet);
            Pun.PhotonNetwork.Announce(t => (t as IInRoomCallbacks)?.OnRoomPropertiesUpdate(changed));
            return true;
        }

        /// <summary>Stand-in's own call: another scout joins the room.</summary>
        public Player AddPlayer(string nickName)
        {
            // Photon never hands out an actor number twice in one room.
            var p = new Player(nickName, ++lastActor, false) { room = this };
            Players[p.ActorNumber] = p;
            Pun.PhotonNetwork.Announce(t => (t as IInRoomCallbacks)?.OnPlayerEnteredRoom(p));
            return p;
        }

        /// <summary>Stand-in's own call: a scout leaves; the lowest actor left becomes master if it was them.</summary>
        public void RemovePlayer(Player p)
        {
            if (!Players.Remove(p.ActorNumber)) return;
            Pun.PhotonNetwork.Announce(t => (t as IInRoomCallbacks)?.OnPlayerLeftRoom(p));
            if (MasterClientId == p.ActorNumber && Players.Count > 0)
            {
                MasterClientId = Players.Keys.Min();
                Pun.PhotonNetwork.Announce(t => (t as IInRoomCallbacks)?.OnMasterClientSwitched(Players[MasterClientId]));
            }
        }

        /// <summary>Stand-in's own call: hands the master client role to another player.</summary>
        public void SetMasterClient(Player p)
        {
            MasterClientId = p.ActorNumber;
            Pun.PhotonNetwork.Announce(t => (t as IInRoomCallbacks)?.OnMasterClientSwitched(p));
        }

        private int lastActor;
        internal void Join(Player p) { p.room = this; Players[p.ActorNumber] = p; lastActor = Math.Max(lastActor, p.ActorNumber); }
    }
}

namespace Photon.Pun
{
    using Player = Photon.Realtime.Player;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
    public enum OwnershipOption { Fixed, Takeover, Request }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        private readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; timeInt = timestamp; photonView = view; }
        public double SentServerTime => timeInt / 1000.0;
        public int SentServerTimestamp => timeInt;
    }

    public interface IPunInstantiateMagicCallback { void OnPhotonInstantiate(PhotonMessageInfo info); }
    public interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }
    /// <summary>
    /// SendNext drops its value and ReceiveNext always gives null here. In PUN, the stream carries
    /// the written values, in order, to the reading side.
    /// </summary>
    public class PhotonStream { public bool IsWriting; public void SendNext(object o) { } public object ReceiveNext() => null; }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>Loads prefabs by name from Resources and hands back an inactive copy.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out var res) || res == null)
            {
                res = Resources.Load<GameObject>(prefabId);
                if (res == null) { Debug.LogError("DefaultPool failed to load \"" + prefabId + "\""); return null; }
                ResourceCache[prefabId] = res;
            }
            bool wasActive = res.activeSelf;
            if (wasActive) res.SetActive(false);
            var instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive) res.SetActive(true);
            return instance;
        }
        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private int viewIdField;
        public int sceneViewId;
        public int OwnerActorNr;
        public object[] InstantiationData;
        public OwnershipOption OwnershipTransfer;

        public int ViewID
        {
            get => viewIdField;
            set
            {
                if (viewIdField != 0 && views.TryGetValue(viewIdField, out var v) && v == this) views.Remove(viewIdField);
                viewIdField = value;
                if (value != 0) views[value] = this;
            }
        }

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr) ?? (OwnerActorNr == 0 ? PhotonNetwork.MasterClient : null);
        public Player Controller => Owner ?? PhotonNetwork.MasterClient;
        public bool IsMine => !PhotonNetwork.InRoom || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);
        public bool IsOwnerActive => Owner != null && !Owner.IsInactive;
        public bool IsRoomView => OwnerActorNr == 0;

        private void Awake() { if (viewIdField == 0 && sceneViewId != 0) ViewID = sceneViewId; }
        private void OnDestroy() { if (viewIdField != 0 && views.TryGetValue(viewIdField, out var v) && ReferenceEquals(v, this)) views.Remove(viewIdField); }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v != null ? v : null;
        public static PhotonView Get(Component component) => component.GetComponent<PhotonView>();
        public static PhotonView Get(GameObject gameObj) => gameObj.GetComponent<PhotonView>();

        public void TransferOwnership(Player newOwner) => OwnerActorNr = newOwner?.ActorNumber ?? 0;
        public void TransferOwnership(int actor) => OwnerActorNr = actor;
        /// <summary>
        /// Takes ownership at once, whatever OwnershipTransfer says. PUN sends a request instead: a
        /// Fixed view refuses it, and a Request view passes it to the current owner's callbacks.
        /// </summary>
        public void RequestOwnership() => OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Only the local call is made, so nothing is buffered for players who join later.
            // Outside a room the method still runs here, while PUN refuses RPCs sent outside a
            // room.
            bool local = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom,
                _ => true,
            };
            if (local) PhotonNetwork.ExecuteRpc(this, methodName, parameters ?? Array.Empty<object>());
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            // A null targetPlayer runs the method locally here, while PUN logs an error and sends
            // nothing.
            if (targetPlayer == null || targetPlayer.IsLocal) PhotonNetwork.ExecuteRpc(this, methodName, parameters ?? Array.Empty<object>());
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pv;
        public PhotonView photonView => pv != null ? pv : (pv = GetComponent<PhotonView>());
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks, IMatchmakingCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new List<object>();
        private static bool offline;
        /// <summary>
        /// PUN draws view ids from a range for each actor, with room objects using actor 0's range.
        /// Here one counter from 1001 serves everyone, and AllocateViewID ignores roomObject.
        /// </summary>
        private static int nextViewId = 1001;
        private static readonly DateTime started = DateTime.UtcNow;

        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player("Scout", 1, true);
        public static IPunPrefabPool PrefabPool { get; set; }
        public static bool InRoom => CurrentRoom != null;
        /// <summary>
        /// Connection is always reported and GetPing always gives 0 here, whatever happens to the
        /// room.
        /// </summary>
        public static bool IsConnected => true;
        public static bool IsConnectedAndReady => true;
        public static bool OfflineMode
        {
            get => offline;
            set
            {
                if (offline == value) return;
                offline = value;
                // Turning offline mode on creates and joins a room at once here and raises
                // OnJoinedRoom. PUN only reports the offline connection and waits for a create or
                // join call.
                if (value) CreateRoom("offline"); else LeaveRoom();
            }
        }
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static bool IsMasterClient => !InRoom || CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient => InRoom ? CurrentRoom.GetPlayer(CurrentRoom.MasterClientId) : LocalPlayer;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        /// <summary>Server time in seconds, which runs with the game clock here.</summary>
        public static double Time => UnityEngine.Time.time + 1000.0;
        public static int ServerTimestamp => (int)(Time * 1000.0);
        public static int GetPing() => 0;

        /// <summary>Stand-in's own call: the local player creates (and joins) a room as its master.</summary>
        public static Room CreateRoom(string name)
        {
            if (InRoom) LeaveRoom();
            LocalPlayer = new Player(LocalPlayer.NickName, 1, true);
            var room = new Room(name) { IsOffline = offline, MasterClientId = 1 };
            room.Join(LocalPlayer);
            CurrentRoom = room;
            Announce(t => (t as IMatchmakingCallbacks)?.OnJoinedRoom());
            return room;
        }

        /// <summary>Stand-in's own call: an event another player in the room raised reaches this machine.</summary>
        public static void ReceiveEvent(int sender, byte eventCode, object eventContent)
        {
            var ev = new EventData { Code = eventCode, CustomData = eventContent, Sender = sender };
            Announce(t => (t as IOnEventCallback)?.OnEvent(ev));
        }

        public static void LeaveRoom()
        {
            // Only forgets the room, so objects the local player instantiated stay in the scene.
            // By default, PUN removes them when the room is left.
            if (!InRoom) return;
            CurrentRoom = null;
            Announce(t => (t as IMatchmakingCallbacks)?.OnLeftRoom());
        }

        /// <summary>Stand-in's own call: the connection drops and comes back; the local player rejoins the same room under the same actor, and the room keeps its properties.</summary>
        public static void ReconnectAndRejoin()
        {
            var room = CurrentRoom;
            LeaveRoom();
            CurrentRoom = room;
            Announce(t => (t as IMatchmakingCallbacks)?.OnJoinedRoom());
        }

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        internal static void Announce(Action<object> call)
        {
            foreach (var t in targets.ToList())
            {
                if (t is UnityEngine.Object o && o == null) { targets.Remove(t); continue; }
                try { call(t); } catch (Exception e) { Engine.Report(e); }
            }
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            options ??= RaiseEventOptions.Default;
            // CachingOption and InterestGroup are ignored here, so nothing is kept in a room cache
            // for later joiners.
            bool local = options.TargetActors != null
                ? options.TargetActors.Contains(LocalPlayer.ActorNumber)
                : options.Receivers switch { ReceiverGroup.All => true, ReceiverGroup.MasterClient => IsMasterClient, _ => false };
            if (!local) return true;
            var ev = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
            Announce(t => (t as IOnEventCallback)?.OnEvent(ev));
            return true;
        }

        internal static void ExecuteRpc(PhotonView view, string name, object[] args)
        {
            var info = new PhotonMessageInfo(LocalPlayer, ServerTimestamp, view);
            // If no [PunRPC] method on the view's components matches the name, nothing happens
            // here, while PUN logs an error.
            foreach (var mb in view.GetComponents<MonoBehaviour>())
            {
                for (var type = mb.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetCustomAttribute<PunRPC>() != null && Fits(m, args));
                    if (method == null) continue;
                    var ps = method.GetParameters();
                    var call = ps.Length == args.Length + 1 ? args.Append(info).ToArray() : args;
                    try { method.Invoke(mb, call); }
                    catch (TargetInvocationException e) { Engine.Report(e.InnerException ?? e); }
                    break;
                }
            }
        }

        private static bool Fits(MethodInfo m, object[] args)
        {
            var ps = m.GetParameters();
            int n = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo) ? ps.Length - 1 : ps.Length;
            if (n != args.Length) return false;
            for (int i = 0; i < n; i++)
                if (args[i] != null && !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
            return true;
        }

        /// <summary>
        /// Spawning works outside a room here and ignores group. PUN's Instantiate fails with an
        /// error unless the client is in a room.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber);
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            IsMasterClient ? Spawn(prefabName, position, rotation, data, 0) : null;
        /// <summary>The game's helper: a room-owned item spawned by name.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool fromHost = false) =>
            Spawn(prefabName, position, rotation, null, 0);

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            PrefabPool ??= new DefaultPool();
            var go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            var pvs = go.GetComponentsInChildren<PhotonView>(true);
            foreach (var pv in pvs)
            {
                pv.ViewID = nextViewId++;
                pv.OwnerActorNr = owner;
                pv.InstantiationData = data;
            }
            go.SetActive(true);
            var info = new PhotonMessageInfo(LocalPlayer, ServerTimestamp, pvs.FirstOrDefault());
            foreach (var cb in go.GetComponents<IPunInstantiateMagicCallback>())
            {
                try { cb.OnPhotonInstantiate(info); } catch (Exception e) { Engine.Report(e); }
            }
            return go;
        }

        /// <summary>Stand-in's own call: gives a scene object's views their ids, as a loaded scene has them.</summary>
        public static void AllocateSceneViews(GameObject go)
        {
            foreach (var pv in go.GetComponentsInChildren<PhotonView>(true)) if (pv.ViewID == 0) pv.ViewID = pv.sceneViewId = nextViewId++;
        }

        public static int AllocateViewID(bool roomObject) => nextViewId++;
        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);

        public static void Destroy(GameObject go)
        {
            // Destroys locally with no ownership check and tells no one else. PUN lets only the
            // owner, or the master client, destroy a networked object.
            if (go == null) return;
            if (PrefabPool != null) PrefabPool.Destroy(go); else UnityEngine.Object.Destroy(go);
        }
        public static void Destroy(PhotonView view) { if (view != null) Destroy(view.gameObject); }
    }
}
