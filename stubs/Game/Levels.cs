// Stand-in for the game's own assembly, its levels: the run manager, the level generator with its
// plain pipeline (tiles, start room, modules, connect and block objects), levels, prefab
// references and room modules.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public List<Level> levels = new List<Level>();
    public List<Level> levelShop = new List<Level>();
    public Level levelCurrent;
    public Level debugLevel;
    public bool levelIsShop;

    void Awake() => instance = this;

    /// <summary>
    /// Loads the next level: the debug level when one is set, else a shop after a completed level
    /// and a normal level otherwise. The old level's scene goes, and the new one is generated.
    /// </summary>
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        levelCurrent = debugLevel != null ? debugLevel
            : _completedLevel && levelShop.Count > 0 ? levelShop[Random.Range(0, levelShop.Count)]
            : levels[Random.Range(0, levels.Count)];
        levelIsShop = levelShop.Contains(levelCurrent);
        GameDirector.instance.currentState = GameDirector.gameState.Load;

        SceneManager.LoadScene("Main");
        new GameObject("Round Director").AddComponent<RoundDirector>();
        if (levelIsShop)
            new GameObject("Shop Manager").AddComponent<ShopManager>();
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Level = levelCurrent;
    }
}

public class Level : ScriptableObject
{
    public List<PrefabRef> StartRooms = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesSpecial = new List<PrefabRef>();
    public GameObject ConnectObject;
    public GameObject BlockObject;
}

public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;

    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
}

public class LevelGenerator : MonoBehaviour
{
    public class Tile
    {
        public int x, y;
        public bool active, first;
        public Module.Type type;
    }

    public static LevelGenerator Instance;
    public static float ModuleWidth = 5f;
    public static float TileSize = 3f;

    public Level Level;
    public GameObject LevelParent;
    public GameObject LevelPathTruck;
    public PrefabRef DebugStartRoom;
    public int LevelWidth = 5;
    public int LevelHeight = 4;
    public int ModuleAmount = 4;
    public Tile[,] LevelGrid;
    public bool Generated;

    static readonly (int dx, int dy)[] Sides = { (0, 1), (1, 0), (0, -1), (-1, 0) };

    static float ModuleSize => ModuleWidth * TileSize;

    void Awake()
    {
        Instance = this;
        LevelParent = new GameObject("Level");
    }

    void Start() => StartCoroutine(Generate());

    IEnumerator Generate()
    {
        yield return TileGeneration();
        yield return StartRoomGeneration();
        yield return ModuleGeneration();
        Generated = true;
        SemiFunc.OnLevelGenDone();
    }

    /// <summary>Activates ModuleAmount tiles, grown at random from the middle of row 0.</summary>
    public IEnumerator TileGeneration()
    {
        LevelGrid = new Tile[LevelWidth, LevelHeight];
        for (int x = 0; x < LevelWidth; x++)
            for (int y = 0; y < LevelHeight; y++)
                LevelGrid[x, y] = new Tile { x = x, y = y };

        var active = new List<Tile> { LevelGrid[LevelWidth / 2, 0] };
        active[0].active = active[0].first = true;
        while (active.Count < Mathf.Min(ModuleAmount, LevelWidth * LevelHeight))
        {
            Tile from = active[Random.Range(0, active.Count)];
            (int dx, int dy) = Sides[Random.Range(0, Sides.Length)];
            if (!GridCheckInside(from.x + dx, from.y + dy) || LevelGrid[from.x + dx, from.y + dy].active)
                continue;
            Tile tile = LevelGrid[from.x + dx, from.y + dy];
            tile.active = true;
            active.Add(tile);
            yield return null;
        }

        // A tile with a single neighbour, other than the first, ends a path.
        foreach (Tile tile in active.Skip(1))
            if (Sides.Count(side => GridCheckActive(tile.x + side.dx, tile.y + side.dy)) == 1)
                tile.type = Module.Type.DeadEnd;
    }

    /// <summary>Spawns the debug start room, or a random one of the level, in front of row 0.</summary>
    public IEnumerator StartRoomGeneration()
    {
        PrefabRef room = DebugStartRoom ?? (Level.StartRooms.Count > 0
            ? Level.StartRooms[Random.Range(0, Level.StartRooms.Count)] : null);
        if (room != null)
        {
            GameObject start = Spawn(room, new Vector3(0f, 0f, -ModuleSize / 2f), Vector3.zero);
            LevelPathTruck = start.GetComponentInChildren<TruckSafetySpawnPoint>(true)?.gameObject;
        }
        yield return null;
    }

    IEnumerator ModuleGeneration()
    {
        foreach (Tile tile in ActiveTiles())
            SpawnModule(tile.x, tile.y, TilePosition(tile.x, tile.y), Vector3.zero, tile.type);

        // Each shared edge gets one connect object; an edge toward an empty tile is blocked. The
        // first tile connects down to the start room.
        foreach (Tile tile in ActiveTiles())
            foreach ((int dx, int dy) in Sides)
            {
                Vector3 edge = TilePosition(tile.x, tile.y) + new Vector3(dx, 0f, dy) * (ModuleSize / 2f);
                var rotation = new Vector3(0f, dx != 0 ? 90f : 0f, 0f);
                if (tile.first && dy == -1 || GridCheckActive(tile.x + dx, tile.y + dy) && (dx > 0 || dy > 0))
                    SpawnConnectObject(edge, rotation);
                else if (!GridCheckActive(tile.x + dx, tile.y + dy))
                    SpawnBlockObject(edge, rotation);
            }
        yield return null;
    }

    IEnumerable<Tile> ActiveTiles() => LevelGrid.Cast<Tile>().Where(tile => tile.active).ToList();

    Vector3 TilePosition(int x, int y) =>
        new Vector3(x * ModuleSize - LevelWidth / 2 * ModuleSize, 0f, y * ModuleSize + ModuleSize / 2f);

    bool GridCheckInside(int x, int y) => x >= 0 && x < LevelWidth && y >= 0 && y < LevelHeight;

    public bool GridCheckActive(int x, int y) => GridCheckInside(x, y) && LevelGrid[x, y].active;

    void SpawnModule(int x, int y, Vector3 position, Vector3 rotation, Module.Type type)
    {
        List<PrefabRef> candidates = (type == Module.Type.DeadEnd
                ? Level.ModulesDeadEnd1.Concat(Level.ModulesDeadEnd2).Concat(Level.ModulesDeadEnd3)
                : type == Module.Type.Special ? Level.ModulesSpecial : Enumerable.Empty<PrefabRef>())
            .Where(module => module != null).ToList();
        if (candidates.Count == 0)
            candidates = Level.ModulesNormal1.Concat(Level.ModulesNormal2).Concat(Level.ModulesNormal3)
                .Where(module => module != null).ToList();

        Module module = Spawn(candidates[Random.Range(0, candidates.Count)], position, rotation).GetComponent<Module>();
        module.GridX = x;
        module.GridY = y;
        bool first = LevelGrid[x, y].first;
        module.ModuleConnectionSet(GridCheckActive(x, y + 1), GridCheckActive(x, y - 1) || first,
            GridCheckActive(x + 1, y), GridCheckActive(x - 1, y), first);
    }

    GameObject Spawn(PrefabRef prefab, Vector3 position, Vector3 rotation)
    {
        GameObject spawned = GameManager.instance.gameMode == 0
            ? Instantiate(prefab.Prefab, position, Quaternion.Euler(rotation))
            : PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, Quaternion.Euler(rotation));
        spawned.transform.parent = LevelParent.transform;
        return spawned;
    }

    void SpawnConnectObject(Vector3 position, Vector3 rotation) => SpawnPiece(Level.ConnectObject, position, rotation);

    void SpawnBlockObject(Vector3 position, Vector3 rotation) => SpawnPiece(Level.BlockObject, position, rotation);

    void SpawnPiece(GameObject prefab, Vector3 position, Vector3 rotation)
    {
        if (prefab != null)
            Instantiate(prefab, position, Quaternion.Euler(rotation)).transform.parent = LevelParent.transform;
    }
}

public class Module : MonoBehaviour
{
    public enum Type { Normal, Passage, DeadEnd, Extraction, Start, Special }

    public int GridX;
    public int GridY;
    public bool ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft, First;

    /// <summary>Which sides the room opens toward.</summary>
    public void ModuleConnectionSet(bool _top, bool _bottom, bool _right, bool _left, bool _first)
    {
        ConnectingTop = _top;
        ConnectingBottom = _bottom;
        ConnectingRight = _right;
        ConnectingLeft = _left;
        First = _first;
    }
}

public class StartRoom : MonoBehaviour { }

public class DeathPitForce : MonoBehaviour { }

public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
}

public static class ListExtensions
{
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
