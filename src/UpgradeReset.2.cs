using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Lets a player wipe their own upgrades during a PvP match; only the master client or singleplayer
/// applies resets, clients send a request event.
/// </summary>
internal static class UpgradeReset
{
    private const string UpgradePrefix = "playerUpgrade";

    /// <summary>Sent by clients to the master client only.</summary>
    private const byte ResetRequestEventCode = 173;

    private static LoadBalancingClient? _subscribedClient;

    /// <summary>
    /// Called every frame; does nothing outside a PvP match, so the event hook is only attached
    /// once a match is running.
    /// </summary>
    internal static void Update()
    {
        if (!PvpShop.IsActive) return;
        SubscribeToEvents();

        if (!PluginConfig.ResetUpgradesKey.Value.IsDown()) return;

        // Don't fire while typing in chat.
        if (ChatManager.instance != null && ChatManager.instance.StateIsActive()) return;

        RequestLocalReset();
    }

    internal static void RequestLocalReset()
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarLocal();
        if (player == null) return;

        // The host resets directly; a client only asks, and the host finds the sender by actor
        // number.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            ResetPlayer(player);
        else
            PhotonNetwork.RaiseEvent(ResetRequestEventCode, null,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);

        // Shown locally right away, even before the host has handled a client's request.
        SemiFunc.UIFocusText("Upgrades reset", Color.white, AssetManager.instance.colorYellow, 3f);
    }

    internal static void ResetAllPlayers()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            ResetPlayer(player);
    }

    /// <summary>
    /// Runs on the master client or in singleplayer; the RPC below carries the change to every
    /// client.
    /// </summary>
    private static void ResetPlayer(PlayerAvatar player)
    {
        string steamID = SemiFunc.PlayerGetSteamID(player);

        // Mod upgrades registered with REPOLib are reset through their own handlers first.
        HashSet<string> handled = ResetModUpgrades(steamID);

        // Anything else the player has levels of is removed via the same RPC the tester
        // upgrade command uses.
        foreach (KeyValuePair<string, Dictionary<string, int>> stats in StatsManager.instance.dictionaryOfDictionaries
                     .Where(pair => pair.Key.StartsWith(UpgradePrefix)))
        {
            // Skips zero levels and ids a mod handler already reset, so nothing is removed twice
            // or driven below zero.
            if (stats.Value.TryGetValue(steamID, out int amount) && amount > 0
                && !handled.Contains(stats.Key[UpgradePrefix.Length..]))
            {
                // Strips the prefix, e.g. "playerUpgradeHealth" gives "Health".
                string upgradeId = stats.Key[UpgradePrefix.Length..];
                // A negative amount removes exactly the levels the player holds.
                if (SemiFunc.IsMultiplayer())
                    PunManager.instance.photonView.RPC(
                        "TesterUpgradeCommandRPC", RpcTarget.All, steamID, upgradeId, -amount);
                else
                    PunManager.instance.TesterUpgradeCommandRPC(steamID, upgradeId, -amount);
            }
        }

        REPO1v1.Logger.LogInfo($"Reset all upgrades of {player.playerName}");
    }

    /// <summary>
    /// Looks REPOLib up by reflection so this still runs when it isn't installed; then returns an
    /// empty set and every upgrade goes through the stats loop.
    /// </summary>
    private static HashSet<string> ResetModUpgrades(string steamID)
    {
        HashSet<string> handled = [];
        var playerUpgrades = System.Type.GetType("REPOLib.Modules.Upgrades, REPOLib")
            ?.GetProperty("PlayerUpgrades")?.GetValue(null) as System.Collections.IEnumerable;
        if (playerUpgrades == null) return handled;

        foreach (object? upgrade in playerUpgrades)
        {
            System.Type type = upgrade!.GetType();
            string? upgradeId = type.GetField("UpgradeId")?.GetValue(upgrade) as string;
            MethodInfo? setLevel = type.GetMethod("SetLevel", new[] { typeof(string), typeof(int) });
            // Entries without a readable id or a SetLevel(string, int) are left to the stats loop.
            if (upgradeId == null || setLevel == null) continue;

            try
            {
                setLevel.Invoke(upgrade, new object[] { steamID, 0 });
                // Added only after SetLevel succeeded; a failed mod upgrade falls back to the
                // stats loop.
                handled.Add(upgradeId);
            }
            catch (System.Exception e)
            {
                REPO1v1.Logger.LogWarning($"Could not reset mod upgrade {upgradeId}: {e.InnerException?.Message ?? e.Message}");
            }
        }
        return handled;
    }

    /// <summary>
    /// Photon can replace its networking client; the handler moves to the new one so it is attached
    /// exactly once.
    /// </summary>
    private static void SubscribeToEvents()
    {
        LoadBalancingClient? client = PhotonNetwork.NetworkingClient;
        if (client == null || client == _subscribedClient) return;

        if (_subscribedClient != null) _subscribedClient.EventReceived -= OnEvent;
        client.EventReceived += OnEvent;
        _subscribedClient = client;
    }

    private static void OnEvent(EventData photonEvent)
    {
        // Requests are ignored unless this client is master and a match is running, so a stray
        // event from a non-match session changes nothing.
        if (photonEvent.Code != ResetRequestEventCode || !PhotonNetwork.IsMasterClient || !PvpShop.IsActive) return;

        PlayerAvatar? player = SemiFunc.PlayerGetList().FirstOrDefault(player =>
            player.photonView.Owner != null && player.photonView.Owner.ActorNumber == photonEvent.Sender);
        if (player != null) ResetPlayer(player);
    }
}
