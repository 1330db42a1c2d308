/*
 * Stand-in for the game's own classes that the add-on reads, so that it runs without the game:
 * plain fields that the host sets, and the two methods that the add-on's network patches follow
 * (GameNetworkManager.Start and StartOfRound.Awake), whose game work is not played here.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }

    private void Start() { }
}

public class StartOfRound : MonoBehaviour
{
    private void Awake() { }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public bool dungeonCompletedGenerating;
    public DunGen.RuntimeDungeon dungeonGenerator;

    private void Awake() { Instance = this; }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
}

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon;
    }

    public class Dungeon : MonoBehaviour
    {
        public List<Tile> AllTiles = new List<Tile>();
    }

    public class Tile : MonoBehaviour
    {
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public QuickMenuManager quickMenuManager;
    }
}
