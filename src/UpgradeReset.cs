using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Hotkey (configurable) to reset all of your own upgrades during the PvP shop phase.
/// The master client performs the reset – other clients ask it for one through a Photon
/// event – and syncs it to everyone. Resets the game's own and all REPOLib mod upgrades.
/// </summary>
internal static class UpgradeReset
{
    /// <summary>
    /// Stats dictionary keys starting with this prefix hold upgrade levels per Steam ID. The rest
    /// of the key is the upgrade name, e.g. "playerUpgradeX" gives "X".
    /// </summary>
    private const string UpgradePrefix = "playerUpgrade";

    /// <summary>Photon event code of a reset request sent to the master client.</summary>
    private const byte ResetRequestEventCode = 173;

    /// <summary>
    /// The client the handler is attached to. When NetworkingClient changes, the handler moves to
    /// the new client and is attached only once.
    /// </summary>
    private static LoadBalancingClient? _subscribedClient;

    /// <summary>Checks the hotkey on every client while the shop phase is active.</summary>
    internal static void Update()
    {
        if (!PvpShop.IsActive)
            return;

        // Called every frame but returns at once while already subscribed to the current client.
        SubscribeToEvents();

        if (!PluginConfig.ResetUpgradesKey.Value.IsDown())
            return;
        // Typing in the chat must not trigger the hotkey
        if (ChatManager.instance != null && ChatManager.instance.StateIsActive())
            return;

        RequestLocalReset();
    }

    internal static void RequestLocalReset()
    {
        PlayerAvatar? avatar = SemiFunc.PlayerAvatarLocal();
        if (avatar == null)
            return;

        // The master resets at once. Other clients send an empty event, and the master finds the
        // player by the sender's actor number.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            ResetPlayer(avatar);
        else
            PhotonNetwork.RaiseEvent(
                ResetRequestEventCode,
                null,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);

        // Shown to the requester right away, even though a remote request is only carried out
        // later by the master, or not at all.
        SemiFunc.UIFocusText("Upgrades reset", Color.white, AssetManager.instance.colorYellow, 3f);
    }

    /// <summary>Resets the upgrades of every player.</summary>
    internal static void ResetAllPlayers()
    {
        foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
            ResetPlayer(avatar);
    }

    private static void ResetPlayer(PlayerAvatar player)
    {
        string steamID = SemiFunc.PlayerGetSteamID(player);

        // Mod upgrades (e.g. from REPOLib) first, so the successfully reset ones below are excluded
        HashSet<string> handledNatively = ResetModUpgrades(steamID);

        foreach (KeyValuePair<string, Dictionary<string, int>> pair in StatsManager.instance.dictionaryOfDictionaries)
        {
            if (!pair.Key.StartsWith(UpgradePrefix))
                continue;
            // Players without an entry, or with a level of 0 or below, have nothing to reset.
            if (!pair.Value.TryGetValue(steamID, out int level) || level <= 0)
                continue;

            string upgradeName = pair.Key.Substring(UpgradePrefix.Length);
            // Already set to 0 through REPOLib; subtracting again would push the level negative.
            if (handledNatively.Contains(upgradeName))
                continue;

            // Removes every level; in multiplayer the RPC applies it on all clients
            if (SemiFunc.IsMultiplayer())
                PunManager.instance.photonView.RPC(
                    "TesterUpgradeCommandRPC",
                    RpcTarget.All,
                    steamID,
                    upgradeName,
                    -level);
            else
                PunManager.instance.TesterUpgradeCommandRPC(steamID, upgradeName, -level, default);
        }

        REPO1v1.Logger.LogInfo($"Reset all upgrades of {player.playerName}");
    }

    /// <summary>
    /// Resets all upgrades of REPOLib mods via <c>Upgrades.PlayerUpgrades</c>
    /// (<c>RepoUpgrade</c>) – the game's stats manager doesn't know them. Reflection, so
    /// the mod works without REPOLib as well. Returns the names already reset natively.
    /// </summary>
    private static HashSet<string> ResetModUpgrades(string steamID)
    {
        HashSet<string> handled = new HashSet<string>();
        // Without REPOLib, GetType returns null and the null-conditional chain yields null, so an
        // empty set is returned.
        System.Collections.IEnumerable? upgrades =
            System.Type.GetType("REPOLib.Modules.Upgrades, REPOLib")
            ?.GetProperty("PlayerUpgrades")?.GetValue(null) as System.Collections.IEnumerable;
        if (upgrades == null)
            return handled;

        foreach (object upgrade in upgrades)
        {
            System.Type type = upgrade.GetType();
            string? upgradeId = type.GetField("UpgradeId")?.GetValue(upgrade) as string;
            MethodInfo? setLevel = type.GetMethod("SetLevel", new[] { typeof(string), typeof(int) });
            // Entries without this field or this SetLevel overload are left as they are.
            if (upgradeId == null || setLevel == null)
                continue;

            try
            {
                setLevel.Invoke(upgrade, new object[] { steamID, 0 });
                handled.Add(upgradeId);
            }
            catch (System.Exception e)
            {
                // Invoke wraps the exception in a TargetInvocationException, so the inner message
                // is the useful one.
                REPO1v1.Logger.LogWarning(
                    $"Could not reset mod upgrade {upgradeId}: {e.InnerException?.Message ?? e.Message}");
            }
        }

        return handled;
    }

    private static void SubscribeToEvents()
    {
        LoadBalancingClient? client = PhotonNetwork.NetworkingClient;
        if (client == null || ReferenceEquals(client, _subscribedClient))
            return;

        if (_subscribedClient != null)
            _subscribedClient.EventReceived -= OnEvent;
        client.EventReceived += OnEvent;
        _subscribedClient = client;
    }

    private static void OnEvent(EventData photonEvent)
    {
        // Only the master acts, and only during the PvP shop; requests arriving after the phase
        // ends are dropped.
        if (photonEvent.Code != ResetRequestEventCode || !PhotonNetwork.IsMasterClient || !PvpShop.IsActive)
            return;

        // A sender with no matching avatar is ignored.
        PlayerAvatar? avatar = SemiFunc.PlayerGetList().FirstOrDefault(
            player => player.photonView.Owner != null &&
                      player.photonView.Owner.ActorNumber == photonEvent.Sender);
        if (avatar != null)
            ResetPlayer(avatar);
    }
}
