/*
 * Checks the upgrade reset and the PvP health rule: the F9 key, the resetupgrades console command,
 * the network event a client sends the master, and how a negative health upgrade lowers max health
 * in the PvP shop. Upgrade levels live in the game's nested stats dictionaries, keyed first by
 * upgrade and then by Steam ID. Each test instance saves those levels, the local player's health
 * and the network state in its constructor, and Dispose writes them back after each test, along
 * with F9 released, the chat closed and any spawned second avatar destroyed. The network tests
 * switch game mode, master status and the local Photon player, then feed Photon events straight
 * into the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using Xunit;

namespace REPO1v1.Tests;

public class UpgradeTests : GameTest, IDisposable
{
    /// <summary>
    /// Steam ID given to the second avatar that SpawnOther creates.
    /// </summary>
    const string OtherID = "76561190000000002";

    /// <summary>
    /// Shared by all test instances, so it is already set after the first constructor run.
    /// </summary>
    static PlayerUpgrade _mod;

    readonly Dictionary<string, Dictionary<string, int>> _levels;
    readonly (int health, int max) _health;
    readonly (int mode, bool master, Player local) _network;
    PlayerAvatar _other;

    public UpgradeTests()
    {
        // A mod upgrade, registered once as a mod does when it loads.
        _mod ??= Upgrades.RegisterUpgrade("Jump");
        // Each inner dictionary is copied as well, so later Give calls don't change the saved
        // levels.
        _levels = Stats.ToDictionary(pair => pair.Key, pair => new Dictionary<string, int>(pair.Value));
        _health = (Host.LocalPlayer.playerHealth.health, Host.LocalPlayer.playerHealth.maxHealth);
        _network = (GameManager.instance.gameMode, PhotonNetwork.IsMasterClient, PhotonNetwork.LocalPlayer);
    }

    public void Dispose()
    {
        Input.SetKey(KeyCode.F9, false);
        ChatManager.instance.chatState = ChatManager.ChatState.Inactive;
        (GameManager.instance.gameMode, PhotonNetwork.IsMasterClient, PhotonNetwork.LocalPlayer) = _network;
        (Host.LocalPlayer.playerHealth.health, Host.LocalPlayer.playerHealth.maxHealth) = _health;
        // The live inner dictionaries are cleared and refilled in place, so entries added during
        // the test, such as the other player's, are dropped.
        foreach ((string key, Dictionary<string, int> levels) in _levels)
        {
            Stats[key].Clear();
            foreach ((string id, int level) in levels)
                Stats[key][id] = level;
        }
        if (_other != null)
            UnityEngine.Object.Destroy(_other.gameObject);
    }

    static Dictionary<string, Dictionary<string, int>> Stats => StatsManager.instance.dictionaryOfDictionaries;
    static string LocalID => Host.LocalPlayer.steamID;

    /// <summary>
    /// Throws if the player has no entry for that upgrade.
    /// </summary>
    static int Level(string upgrade, string steamID) => Stats["playerUpgrade" + upgrade][steamID];

    static void Give(string steamID, params (string upgrade, int level)[] levels)
    {
        foreach ((string upgrade, int level) in levels)
            Stats["playerUpgrade" + upgrade][steamID] = level;
    }

    /// <summary>
    /// By default this loads the PvP shop only if it isn't already active, which saves a level
    /// change; with outside it loads levels[0] instead.
    /// </summary>
    static void InShop(bool outside = false)
    {
        if (outside)
            Host.ChangeLevel(RunManager.instance.levels[0]);
        else if (!PvpShop.IsActive)
            Host.ChangeLevel();
    }

    /// <summary>
    /// Sets multiplayer mode, master status and a new local Photon player; Dispose restores all
    /// three.
    /// </summary>
    static void Network(bool master)
    {
        GameManager.instance.gameMode = 1;
        PhotonNetwork.IsMasterClient = master;
        PhotonNetwork.LocalPlayer = new Player(1);
    }

    /// <summary>
    /// F9 is held for the frames Host.Frames runs and then released, so each call is a single
    /// press.
    /// </summary>
    static void PressF9()
    {
        Input.SetKey(KeyCode.F9, true);
        Host.Frames();
        Input.SetKey(KeyCode.F9, false);
    }

    /// <summary>
    /// Kept in _other so Dispose destroys the avatar.
    /// </summary>
    PlayerAvatar SpawnOther() => _other = GameContent.SpawnPlayer("Other", OtherID, false, 2);

    /// <summary>
    /// Runs a console line through the one DebugCommandHandler in the scene.
    /// </summary>
    static void Command(string line) => UnityEngine.Object.FindObjectsOfType<DebugCommandHandler>().Single().Execute(line);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void F9_in_the_PvP_shop_on_the_host_resets_every_upgrade_of_the_local_player(bool multiplayer)
    {
        InShop();
        if (multiplayer)
            Network(true);
        // Jump is the mod upgrade registered in the constructor, and Strength starts at 0 to show
        // that a zero stays zero.
        Give(LocalID, ("Health", 2), ("Stamina", 1), ("Strength", 0), ("Jump", 3));
        Func<string> log = Host.LogFromHere();

        PressF9();

        Assert.All(new[] { "Health", "Stamina", "Strength", "Jump" }, upgrade => Assert.Equal(0, Level(upgrade, LocalID)));
        Assert.Contains("[Focus] Upgrades reset", log());
    }

    [Fact]
    public void F9_on_a_client_asks_the_master_which_resets_the_senders_avatar()
    {
        InShop();
        Network(false);
        Give(LocalID, ("Stamina", 2));
        Give(SpawnOther().steamID, ("Stamina", 1));
        EventData raised = null;
        // ??= keeps only the first event raised during the press.
        Action<EventData> capture = photonEvent => raised ??= photonEvent;
        PhotonNetwork.NetworkingClient.EventReceived += capture;
        Func<string> log = Host.LogFromHere();
        try
        {
            PressF9();
        }
        finally
        {
            PhotonNetwork.NetworkingClient.EventReceived -= capture;
        }

        // The client sends event 173 instead of resetting locally and still logs the reset, but
        // its own level stays at 2 until the master handles the event.
        Assert.Equal(173, raised.Code);
        Assert.Equal(2, Level("Stamina", LocalID));
        Assert.Contains("[Focus] Upgrades reset", log());

        PhotonNetwork.IsMasterClient = true;
        // Replaying the captured event as master resets the sending player's avatar, here the
        // local one, and leaves the other player at 1.
        PhotonNetwork.NetworkingClient.OnEvent(raised);

        Assert.Equal(0, Level("Stamina", LocalID));
        Assert.Equal(1, Level("Stamina", OtherID));
    }

    [Theory]
    [InlineData(173, 0)]
    [InlineData(172, 1)]
    public void The_master_resets_only_the_avatar_of_the_player_who_sent_the_reset_event(byte code, int otherLevel)
    {
        InShop();
        Host.Frames();
        Network(true);
        Give(LocalID, ("Stamina", 2));
        Give(SpawnOther().steamID, ("Stamina", 1));

        // Sender 2 matches the second avatar: with code 173 only its Stamina drops to 0, while
        // code 172 leaves it at 1.
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, Sender = 2 });

        Assert.Equal(otherLevel, Level("Stamina", OtherID));
        Assert.Equal(2, Level("Stamina", LocalID));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void F9_does_nothing_while_the_chat_is_open_or_outside_the_PvP_shop(bool outside)
    {
        InShop(outside);
        // Each row tests one blocking condition: the inside row opens the chat, and the outside
        // row leaves it closed.
        ChatManager.instance.chatState = outside ? ChatManager.ChatState.Inactive : ChatManager.ChatState.Active;
        Give(LocalID, ("Stamina", 2));
        Func<string> log = Host.LogFromHere();

        PressF9();

        Assert.Equal(2, Level("Stamina", LocalID));
        Assert.DoesNotContain("[Focus]", log());
    }

    [Fact]
    public void A_reset_keeps_levels_below_zero_but_sets_mod_upgrades_to_zero_through_REPOLib()
    {
        InShop();
        // Stamina is a game upgrade and keeps -1; Jump is reset through REPOLib and ends at 0.
        Give(LocalID, ("Stamina", -1), ("Jump", -1));

        PressF9();

        Assert.Equal(-1, Level("Stamina", LocalID));
        Assert.Equal(0, Level("Jump", LocalID));
    }

    [Fact]
    public void The_resetupgrades_command_resets_your_own_upgrades_and_with_all_everyones_on_the_host()
    {
        InShop();
        Give(LocalID, ("Stamina", 2));
        Give(SpawnOther().steamID, ("Stamina", 1));

        // Without all, only the caller's upgrades reset; with all on the host, every player's do.
        Command("resetupgrades");

        Assert.Equal(0, Level("Stamina", LocalID));
        Assert.Equal(1, Level("Stamina", OtherID));

        Give(LocalID, ("Stamina", 2));
        Command("resetupgrades all");

        Assert.Equal(0, Level("Stamina", LocalID));
        Assert.Equal(0, Level("Stamina", OtherID));
    }

    /// <summary>
    /// A client in the shop gets a refusal; outside the shop the command answers as unknown.
    /// </summary>
    [Theory]
    [InlineData(false, "Only the host can reset everyone")]
    [InlineData(true, "Unknown command: resetupgrades all")]
    public void Resetupgrades_all_is_refused_on_a_client_and_outside_the_PvP_shop(bool outside, string response)
    {
        InShop(outside);
        if (!outside)
            Network(false);
        Give(LocalID, ("Stamina", 2));
        Give(SpawnOther().steamID, ("Stamina", 1));

        Command("resetupgrades all");

        Assert.Equal(response, DebugConsoleUI.instance.responseText);
        Assert.Equal(2, Level("Stamina", LocalID));
        Assert.Equal(1, Level("Stamina", OtherID));
    }

    [Fact]
    public void A_health_upgrade_of_minus_two_in_the_PvP_shop_lowers_max_health_by_40_and_refreshes_the_stats_screen()
    {
        InShop();
        PlayerHealth health = Host.LocalPlayer.playerHealth;
        (health.health, health.maxHealth) = (100, 100);
        StatsUI.instance.showTimer = 0f;

        // Each of the -2 levels takes 20 off 100, giving a maximum of 60, and health is cut down
        // to that new maximum.
        PunManager.instance.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, LocalID, "Health", -2);

        Assert.Equal((60, 60), (health.maxHealth, health.health));
        Assert.Equal(-2, StatsUI.instance.upgrades["Health"]);
        Assert.True(StatsUI.instance.showTimer > 0f);
    }

    [Theory]
    [InlineData(false, false, 80, -2, 60, 80)] // another player's health is not cut
    [InlineData(true, false, 30, -2, 60, 30)] // nor the local player's below the new maximum
    [InlineData(true, false, 80, 1, 120, 100)] // a raise: the game's own handling
    [InlineData(true, true, 80, -2, 60, 40)] // outside the PvP shop: the game's own handling
    public void Health_upgrades_outside_the_PvP_rule_and_other_players_changes(bool local, bool outside, int current,
        int value, int expectedMax, int expectedHealth)
    {
        InShop(outside);
        PlayerAvatar avatar = local ? Host.LocalPlayer : SpawnOther();
        (avatar.playerHealth.health, avatar.playerHealth.maxHealth) = (current, 100);
        StatsUI.instance.showTimer = 0f;

        // Called directly rather than over the network; the default last argument fills the RPC's
        // info parameter.
        PunManager.instance.TesterUpgradeCommandRPC(avatar.steamID, "Health", value, default);

        Assert.Equal((expectedMax, expectedHealth), (avatar.playerHealth.maxHealth, avatar.playerHealth.health));
        // Only a change to the local player refreshes the stats screen.
        Assert.Equal(local, StatsUI.instance.showTimer > 0f);
    }

    [Fact]
    public void The_energy_display_shows_the_reset_hint_in_the_PvP_shop_and_hides_it_outside()
    {
        InShop();
        // Runs a frame after entering the shop before looking up the hint under the energy
        // display.
        Host.Frames();
        TextMeshProUGUI energy = UnityEngine.Object.FindObjectsOfType<EnergyUI>().Single().GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI hint = energy.GetComponentsInChildren<TextMeshProUGUI>(true)
            .Single(text => text.gameObject.name == "PvP Upgrade Reset Hint");

        Assert.Equal("Upgrade Reset  [F9]", hint.text);
        Assert.True(hint.gameObject.activeSelf);
        Assert.Same(energy.font, hint.font);
        Assert.Equal(energy.fontSize * 0.35f, hint.fontSize);

        // Leaving the shop must hide the hint, not destroy it, since the same object is checked
        // again.
        InShop(outside: true);

        Assert.False(hint.gameObject.activeSelf);
    }
}
