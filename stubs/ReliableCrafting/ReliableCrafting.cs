// Stand-in for the optional peer plug-in Reliable Crafting (au.quarazo.reliablecrafting): an
// assembly of its own, loaded only when a host loads it, with only the members that Magic Hammer
// calls or finds. It grants remote chest access and counts nearby chests for crafting slots.
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ReliableCrafting
{
    [BepInPlugin(Id, "Reliable Crafting", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "au.quarazo.reliablecrafting";

        private void Awake()
        {
            new Harmony(Id).Patch(AccessTools.Method(typeof(InventoryGui), "SetupRequirement"),
                transpiler: new HarmonyMethod(typeof(Plugin), nameof(Transpiler)));
        }

        /// <summary>Replaces the requirement slot's CountItems call with Hooks.UiCount and the craft flag, argument 3.</summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var count = AccessTools.Method(typeof(Inventory), "CountItems", [typeof(string), typeof(int), typeof(bool)]);
            foreach (var instruction in instructions)
                if (instruction.Calls(count))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_3).MoveLabelsFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Hooks), nameof(Hooks.UiCount)));
                }
                else yield return instruction;
        }

        /// <summary>
        /// Grants a chest within the radius by making the player the owner of its ZDO, so that the
        /// ownership check at payment passes; refuses one beyond it.
        /// </summary>
        public static bool RequestChestAccess(Container chest, Player player, float radius)
        {
            if (!Hooks.Within(chest, player, radius)) return false;
            chest.GetComponent<ZNetView>().GetZDO().SetOwner(player.GetPlayerID());
            return true;
        }
    }

    public static class Hooks
    {
        public const float Radius = 30f;

        internal static bool Within(Container chest, Player player, float radius) =>
            (chest.transform.position - player.transform.position).sqrMagnitude <= radius * radius;

        /// <summary>The carried count, plus, for crafting, the stock of the chests within Radius of the local player.</summary>
        public static int UiCount(Inventory inventory, string name, int quality, bool worldLevel, bool craft)
        {
            int count = inventory.CountItems(name, quality, worldLevel);
            var player = Player.m_localPlayer;
            if (!craft || player == null) return count;
            return count + Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => Within(c, player, Radius))
                .Sum(c => c.GetInventory().CountItems(name, quality, worldLevel));
        }
    }
}
