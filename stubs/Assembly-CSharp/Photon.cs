// Stand-in for the Photon networking types compiled into the game: PhotonNetwork, players, rooms, views and event options.
using System.Collections.Generic;
using UnityEngine;

public static class PhotonNetwork
{
    public delegate void EventCallback(byte eventCode, object content, int senderId);
    public static EventCallback OnEventCall;
    public static bool isMasterClient { get; set; }
    public static bool isNonMasterClientInRoom { get; set; }
    public static bool inRoom { get; set; }
    public static bool offlineMode { get; set; }
    public static Room room { get; set; }
    public static PhotonPlayer masterClient { get; set; }
    public static PhotonPlayer player { get; set; }
    public static PhotonPlayer[] playerList { get; set; } = new PhotonPlayer[0];
    /// <summary>Events raised in a room, as { code, content, options }; there is no network, so none arrives.</summary>
    public static readonly List<object[]> RaisedEvents = new List<object[]>();
    /// <summary>Outside a room nothing is sent.</summary>
    public static bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options) { if (!inRoom) return false; RaisedEvents.Add(new object[] { eventCode, eventContent, options }); return true; }
}

public class PhotonPlayer
{
    public int ID { get; set; }
    public bool IsLocal { get; set; }
}

public class Room { }

public class PhotonView : MonoBehaviour { public int viewID { get; set; } }

public struct PhotonMessageInfo { public PhotonPlayer sender { get; set; } }

public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

public class RaiseEventOptions
{
    public ReceiverGroup Receivers { get; set; }
    public int[] TargetActors { get; set; }
}

public class SceneManagerHelper { public static string ActiveSceneName { get { return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } } }
