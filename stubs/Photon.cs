/*
 * Stand-in for Photon PUN: PhotonNetwork's room and master-client state (settable, read by the
 * game's SemiFunc), RaiseEvent, which hands an event for ReceiverGroup.All to this machine's
 * EventReceived handlers at once, and PhotonView with its ViewID registry. There is no network:
 * OnEvent is where a host or test delivers an event that another machine raised.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>Called for each event that reaches this machine.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static bool IsMasterClient = true;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        /// <summary>Events this machine sent to others, in order.</summary>
        public static readonly List<EventData> SentToOthers = new List<EventData>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            EventData evt = new EventData { Code = eventCode, CustomData = eventContent };
            ReceiverGroup to = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            if (to != ReceiverGroup.MasterClient || !IsMasterClient) SentToOthers.Add(evt);
            if (to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && IsMasterClient)) NetworkingClient.OnEvent(evt);
            return true;
        }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        private static int _lastAllocated = 1000;
        private int _viewId;
        public bool IsMine { get; set; } = true;

        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId != 0) _views.Remove(_viewId);
                _viewId = value;
                if (value != 0) _views[value] = this;
            }
        }

        /// <summary>Takes the next free view ID when it has none, as instantiating over the network does.</summary>
        private void Awake()
        {
            if (ViewID == 0) ViewID = ++_lastAllocated;
        }

        public static PhotonView Find(int viewID) => _views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;
    }
}
