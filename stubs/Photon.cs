// Stand-in for the Photon networking library (PUN, Realtime and the client's event types). In one
// process the local client stands in for the whole room: room objects are instantiated from the
// prefabs registered under their resource paths, RPCs call the named method on the view's
// components, and a raised event is handed to the client's EventReceived, where the master acts.
using System;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All }

    public struct PhotonMessageInfo { }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player Owner { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (Component component in gameObject.components)
            {
                MethodInfo method = component.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null)
                    continue;
                // A trailing PhotonMessageInfo parameter is filled in.
                object[] arguments = method.GetParameters().Length == parameters.Length + 1
                    ? parameters.Append(new PhotonMessageInfo()).ToArray()
                    : parameters;
                method.Invoke(component, arguments);
            }
        }
    }

    public static class PhotonNetwork
    {
        static int _lastViewId;

        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();

        /// <summary>Whether this client is the room's master; the host of a test or run sets it.</summary>
        public static bool IsMasterClient { get; set; } = true;
        public static Player LocalPlayer { get; set; } = new Player(1);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation,
            byte group = 0, object[] data = null)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName)
                                ?? throw new ArgumentException($"No prefab at resource path {prefabName}");
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in instance.GetComponentsInChildren<PhotonView>(true))
                view.ViewID = ++_lastViewId;
            return instance;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
            SendOptions sendOptions)
        {
            NetworkingClient.OnEvent(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber });
            return true;
        }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;

        public int ActorNumber { get; }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>Hands an event that reached this client to its listeners.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public class EventData
    {
        public byte Code;
        public int Sender { get; set; }
    }
}
