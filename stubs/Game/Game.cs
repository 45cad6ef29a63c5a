// Stand-in for the game's own assembly, its run-wide helpers and UI: SemiFunc, the game and
// director state, input, chat and its commands, the debug console, the stats screen, the energy
// display and the inventory UI.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class SemiFunc
{
    public enum itemType
    {
        gun, launcher, melee, weapon, grenade, mine, tool, item_upgrade, player_upgrade, healthPack, drone, orb,
        tracker, cart, bulky, power_crystal
    }

    public enum itemVolume { small, medium, large_wide, large_high, large_plus, large_long, power_crystal, upgrade, healthPack }

    public enum itemSecretShopType { none, shelf }

    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelIsShop;

    public static bool IsMultiplayer() => GameManager.instance.gameMode == 1;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;

    public static int StatGetRunCurrency() => StatsManager.instance.dictionaryOfDictionaries["runStats"]["currency"];
    public static void StatSetRunCurrency(int value) => StatsManager.instance.dictionaryOfDictionaries["runStats"]["currency"] = value;

    public static int ShopGetTotalCost() => ShopManager.instance.shoppingList.Where(item => item != null).Sum(item => item.value);

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;
    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetList().FirstOrDefault(player => player.isLocal);
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID) => PlayerGetList().FirstOrDefault(player => player.steamID == steamID);

    /// <summary>Shows a message in the middle of the screen; here it is printed.</summary>
    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time) =>
        Debug.Log($"[Focus] {message}");

    /// <summary>The level is built: the round begins.</summary>
    public static void OnLevelGenDone() => GameDirector.instance.currentState = GameDirector.gameState.Main;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    /// <summary>0 singleplayer, 1 multiplayer.</summary>
    public int gameMode;

    void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }

    public static GameDirector instance;

    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    void Awake() => instance = this;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    public Color colorYellow = new Color(1f, 0.85f, 0f);

    void Awake() => instance = this;
}

public enum InputKey { Interact, ItemAlt }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    readonly Dictionary<InputKey, KeyCode> _bindings = new Dictionary<InputKey, KeyCode>
    {
        [InputKey.Interact] = KeyCode.E,
        [InputKey.ItemAlt] = KeyCode.Mouse1
    };

    void Awake() => instance = this;

    public float GetMouseX() => Input.GetAxis("Mouse X");
    public float GetMouseY() => Input.GetAxis("Mouse Y");
    public bool KeyHold(InputKey key) => Input.GetKey(_bindings[key]);

    /// <summary>Replaces each "[key]" tag with the key bound to it, between prefix and suffix.</summary>
    public string InputDisplayReplaceTags(string text, string prefix, string suffix) =>
        _bindings.Aggregate(text, (current, binding) =>
            current.Replace($"[{binding.Key.ToString().ToLower()}]", prefix + binding.Value + suffix));
}

public class ChatManager : MonoBehaviour
{
    public enum ChatState { Inactive, Active }

    public static ChatManager instance;

    public ChatState chatState;

    void Awake() => instance = this;

    public bool StateIsActive() => chatState == ChatState.Active;
}

public class DebugCommandHandler : MonoBehaviour
{
    public class ChatCommand
    {
        public readonly string name, description;
        public readonly Action<bool, string[]> execute;
        public readonly Func<bool> isEnabled;

        public ChatCommand(string name, string description, Action<bool, string[]> execute,
            Func<bool, string, string[], List<string>> suggest, Func<bool> isEnabled, bool debugOnly)
        {
            this.name = name;
            this.description = description;
            this.execute = execute;
            this.isEnabled = isEnabled;
        }
    }

    readonly Dictionary<string, ChatCommand> _commands = new Dictionary<string, ChatCommand>();

    void Start() => Register(new ChatCommand("help", "Lists the commands", (_, args) =>
        DebugConsoleUI.instance.SetResponseText(
            string.Join("\n", Available().Select(command => $"{command.name}: {command.description}")), Color.white, 5f),
        null, null, false));

    public void Register(ChatCommand command) => _commands[command.name] = command;

    IEnumerable<ChatCommand> Available() => _commands.Values
        .Where(command => command.isEnabled == null || command.isEnabled());

    /// <summary>Runs a typed line: its first word names the command, the rest are its arguments.</summary>
    public void Execute(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        ChatCommand command = words.Length > 0 ? Available().FirstOrDefault(c => c.name == words[0].ToLower()) : null;
        if (command == null)
        {
            CommandFailedEffect();
            DebugConsoleUI.instance.SetResponseText($"Unknown command: {line}", Color.red, 2f);
            return;
        }
        command.execute(false, words.Skip(1).ToArray());
    }

    // The feedback sounds; nothing is played here.
    public void CommandSuccessEffect() { }
    public void CommandFailedEffect() { }
}

public class DebugConsoleUI : MonoBehaviour
{
    public static DebugConsoleUI instance;

    public string responseText = "";
    float _responseTimer;

    void Awake() => instance = this;

    void Update()
    {
        _responseTimer -= Time.deltaTime;
        if (_responseTimer <= 0f)
            responseText = "";
    }

    public void SetResponseText(string message, Color color, float time)
    {
        responseText = message;
        _responseTimer = time;
    }
}

public class StatsUI : MonoBehaviour
{
    public static StatsUI instance;

    /// <summary>The local player's upgrade levels as last fetched.</summary>
    public Dictionary<string, int> upgrades = new Dictionary<string, int>();
    public float showTimer;

    void Awake() => instance = this;

    void Update() => showTimer = Mathf.Max(0f, showTimer - Time.deltaTime);

    public void Fetch()
    {
        string steamID = SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal());
        upgrades = StatsManager.instance.dictionaryOfDictionaries
            .Where(pair => pair.Key.StartsWith("playerUpgrade"))
            .ToDictionary(pair => pair.Key.Substring("playerUpgrade".Length),
                pair => pair.Value.TryGetValue(steamID, out int level) ? level : 0);
    }

    public void ShowStats() => showTimer = 5f;
}

public class EnergyUI : MonoBehaviour
{
    public float energy = 40f;
    TextMeshProUGUI _text;

    void Start() => _text = GetComponent<TextMeshProUGUI>();

    void Update() => _text.text = Mathf.RoundToInt(energy).ToString();
}

public class InventoryUI : MonoBehaviour
{
    public bool hidden;

    // The inventory bar is hidden in the shop.
    void Update() => hidden = RunManager.instance.levelIsShop;
}
