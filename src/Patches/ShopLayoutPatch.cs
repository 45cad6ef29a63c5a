using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace REPO1v1.Patches
{
    // In PvP the host fills the shop from its own layout instead of the item volumes.
    [HarmonyPatch]
    internal static class ShopLayoutPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PunManager), "ShopPopulateItemVolumes")]
        private static bool ShopPopulateItemVolumes_Prefix(PunManager __instance)
        {
            // Clients and non-PvP games keep the normal item volume population.
            if (!PvpShop.IsActive || SemiFunc.IsNotMasterClient()) return true;

            ShopLayout.Populate();
            return false;
        }

        // Runs on every client once the level is generated.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SemiFunc), "OnLevelGenDone")]
        private static void OnLevelGenDone_Postfix()
        {
            ArmoryRacks.EnsurePlanned();
        }
    }

    // Tops up the currency before the shop is initialized.
    [HarmonyPatch(typeof(ShopManager))]
    internal static class ShopManagerPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("ShopInitialize")]
        private static void ShopInitialize_Prefix()
        {
            PvpShop.TopUpCurrency();
        }
    }

    // Makes the shop checks in these methods read as false, so they behave as outside the shop.
    [HarmonyPatch]
    internal static class ShopRestrictionPatch
    {
        private static readonly MethodInfo RunIsShop =
            AccessTools.Method(typeof(SemiFunc), "RunIsShop");

        private static readonly FieldInfo LevelIsShop =
            AccessTools.Field(typeof(RunManager), "levelIsShop");

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ItemUpgrade), "Start");
            yield return AccessTools.Method(typeof(ItemHealthPack), "Update");
            yield return AccessTools.Method(typeof(InventoryUI), "Update");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Replaces the call with a constant false. Labels and exception blocks move to the
                // new instruction so branches into it still land.
                if (instruction.Calls(RunIsShop))
                {
                    replaced++;
                    yield return new CodeInstruction(OpCodes.Ldc_I4_0).MoveLabelsFrom(instruction)
                        .MoveBlocksFrom(instruction);
                }
                else if (instruction.LoadsField(LevelIsShop))
                {
                    // Drops the RunManager instance and pushes false in place of the flag.
                    replaced++;
                    // The ldfld consumed the RunManager reference, so a pop takes its place to
                    // keep the stack balanced before false is pushed.
                    yield return new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(instruction)
                        .MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                }
                else
                {
                    yield return instruction;
                }
            }

            // A zero count means the patched methods no longer contain these checks, so nothing
            // was changed.
            if (replaced == 0)
            {
                REPO1v1.Logger.LogWarning(
                    $"No shop checks found in {original.DeclaringType?.Name}.{original.Name}; " +
                    $"the game may have been updated.");
            }
        }
    }

    // In PvP the start room is picked from the usable shop start rooms.
    [HarmonyPatch(typeof(LevelGenerator))]
    internal static class ShopVariantPatch
    {
        // Start rooms allowed when only verified shops are used.
        internal static readonly HashSet<string> VerifiedStartRooms = new HashSet<string>
        {
            "Start Room - Shop Dead Forest 1",
            "Start Room - Shop Dead Forest 2",
            "Start Room - Shop Forest 1",
            "Start Room - Shop Harbor 1",
            "Start Room - Shop Harbor 2",
            "Start Room - Shop Suburbs 1",
            "Start Room - Shop Suburbs 2",
            "Start Room - Shop Wasteland 1",
            "Start Room - Shop Wasteland 2"
        };

        // When set, only the start room with this name is used.
        internal static string ForcedStartRoom;

        internal static List<PrefabRef> UsableStartRooms(Level level)
        {
            return level.StartRooms
                .Where(room => room != null
                    && (!PluginConfig.VerifiedShopsOnly.Value
                        || VerifiedStartRooms.Contains(room.PrefabName)))
                .ToList();
        }

        private static PrefabRef _chosen;

        [HarmonyPrefix]
        [HarmonyPatch("StartRoomGeneration")]
        private static void StartRoomGeneration_Prefix(LevelGenerator __instance)
        {
            // Clears the start room chosen for the previous level.
            if (_chosen != null && __instance.DebugStartRoom == _chosen)
                __instance.DebugStartRoom = null;
            _chosen = null;

            if (!PvpShop.IsActive || __instance.DebugStartRoom != null) return;

            // A forced start room bypasses the verified-only setting.
            List<PrefabRef> usable = ForcedStartRoom != null
                ? __instance.Level.StartRooms
                    .Where(room => room != null && room.PrefabName == ForcedStartRoom)
                    .ToList()
                : UsableStartRooms(__instance.Level);
            // If no start room is usable, DebugStartRoom stays null and the game picks normally.
            if (usable.Count > 0)
            {
                _chosen = usable[Random.Range(0, usable.Count)];
                __instance.DebugStartRoom = _chosen;
            }
        }
    }

    // `resetupgrades` resets the local player's upgrades; `resetupgrades all` resets every
    // player's upgrades (host only).
    [HarmonyPatch(typeof(DebugCommandHandler))]
    internal static class UpgradeResetCommand
    {
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void Start_Postfix(DebugCommandHandler __instance)
        {
            __instance.Register(new DebugCommandHandler.ChatCommand(
                "resetupgrades",
                "Removes your upgrades ('all' = everyone, host only)",
                (_, args) => Execute(__instance, args),
                null,
                () => PvpShop.IsActive,
                false));
        }

        private static void Execute(DebugCommandHandler handler, string[] args)
        {
            // The match ignores case; extra arguments are ignored.
            bool all = args.Length > 0 && args[0].ToLower() == "all";

            if (all && !SemiFunc.IsMasterClientOrSingleplayer())
            {
                handler.CommandFailedEffect();
                DebugConsoleUI.instance?.SetResponseText("Only the host can reset everyone",
                    Color.red, 2f);
                return;
            }

            if (all) UpgradeReset.ResetAllPlayers();
            else UpgradeReset.RequestLocalReset();

            handler.CommandSuccessEffect();
        }
    }

    // Refreshes the local stats screen when the local player's upgrades are changed by command.
    [HarmonyPatch(typeof(PunManager))]
    internal static class UpgradeChangePatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("TesterUpgradeCommandRPC")]
        private static void TesterUpgradeCommandRPC_Postfix(string _steamID)
        {
            PlayerAvatar avatar = SemiFunc.PlayerAvatarLocal();
            // Only the player whose upgrades changed refreshes the screen.
            if (avatar != null && SemiFunc.PlayerGetSteamID(avatar) == _steamID
                && StatsUI.instance != null)
            {
                StatsUI.instance.Fetch();
                StatsUI.instance.ShowStats();
            }
        }

        // In PvP a negative value lowers max health by 20 per step; the local player is hurt
        // down to the new maximum.
        [HarmonyPrefix]
        [HarmonyPatch("UpdateHealthRightAway")]
        private static bool UpdateHealthRightAway_Prefix(string _steamID, int value)
        {
            // Non-negative values and non-PvP games use the game's own handling.
            if (value >= 0 || !PvpShop.IsActive) return true;

            PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            if (avatar == null) return false;

            PlayerHealth health = avatar.playerHealth;
            // Example: a value of -2 lowers max health by 40.
            health.maxHealth += 20 * value;
            // Current health is only reduced on the avatar's owning client, down to the new
            // maximum.
            if (avatar == SemiFunc.PlayerAvatarLocal() && health.health > health.maxHealth)
                health.Hurt(health.health - health.maxHealth, false);

            return false;
        }
    }
}
