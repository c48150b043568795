/*
 * Routes several game methods through Hooks, so that requirement checks, placement and resource
 * consumption go to Plugin.Instance when it exists and fall back to the original game calls when
 * it is null. Three transpilers rewrite call instructions to static Hooks methods and throw unless
 * they find exactly the expected number of matches, so a method body of an unexpected shape makes
 * patching fail rather than end up partly rewritten. RequirementUiPatch also takes over another
 * patch's UiCount call, storing that method in Hooks.CraftUiCount for CombinedUiCount. Two small
 * patches forward ItemCheated results and PlacePiece entry to the plugin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MagicHammer
{
    internal static class Hooks
    {
        /// <summary>
        /// Set only by RequirementUiPatch when it meets the other patch's UiCount call;
        /// CombinedUiCount calls it on the craft path, so it stays null if that call was never
        /// found.
        /// </summary>
        internal static Func<Inventory, string, int, bool, bool, int> CraftUiCount;

        /// <summary>
        /// The parameters mirror instance CountItems(string, int, bool) with the inventory first,
        /// so a rewritten call consumes exactly the same stack values.
        /// </summary>
        internal static int Count(Inventory inventory, string name, int quality, bool worldLevel)
        {
            if (Plugin.Instance == null) return inventory.CountItems(name, quality, worldLevel);
            return Plugin.Instance.Count(inventory, name, quality, worldLevel);
        }
        /// <summary>
        /// Stands in for HaveItem(string, bool): any positive count from Count means the item is
        /// present.
        /// </summary>
        internal static bool Have(Inventory inventory, string name, bool worldLevel)
        {
            return Count(inventory, name, -1, worldLevel) > 0;
        }
        /// <summary>
        /// The craft flag is loaded by RequirementUiPatch from argument 3 of SetupRequirement; when
        /// true the game's own count is used, otherwise the plugin's count is used.
        /// </summary>
        internal static int UiCount(Inventory inventory, string name, int quality, bool worldLevel,
            bool craft)
        {
            if (craft) return inventory.CountItems(name, quality, worldLevel);
            return Count(inventory, name, quality, worldLevel);
        }
        internal static int CombinedUiCount(Inventory inventory, string name, int quality,
            bool worldLevel, bool craft)
        {
            // On the craft path the other patch's UiCount decides the count, with true passed for
            // its final argument.
            if (craft) return CraftUiCount(inventory, name, quality, worldLevel, true);
            return Count(inventory, name, quality, worldLevel);
        }
        internal static bool Build(Player player, Piece piece)
        {
            return Plugin.Instance == null ? player.TryPlacePiece(piece) :
                Plugin.Instance.Build(player, piece);
        }
        /// <summary>
        /// The parameters mirror instance ConsumeResources, so the arguments already on the stack
        /// at the call site are reused unchanged.
        /// </summary>
        internal static void Consume(Player player, Piece.Requirement[] requirements,
            int quality, int itemQuality, int multiplier)
        {
            if (Plugin.Instance == null)
                player.ConsumeResources(requirements, quality, itemQuality, multiplier);
            else Plugin.Instance.ConsumePaid(player, requirements, quality, itemQuality, multiplier);
        }
        /// <summary>
        /// Both call opcodes are accepted because the target may be called directly or virtually;
        /// the operand must equal the resolved MethodInfo.
        /// </summary>
        internal static bool Calls(CodeInstruction instruction, MethodInfo method)
        {
            return (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                Equals(instruction.operand, method);
        }
        /// <summary>
        /// Resolved once and compared against by the transpilers.
        /// </summary>
        internal static readonly MethodInfo CountOriginal =
            AccessTools.Method(typeof(Inventory), "CountItems",
            new[] { typeof(string), typeof(int), typeof(bool) });
        internal static readonly MethodInfo HaveOriginal =
            AccessTools.Method(typeof(Inventory), "HaveItem",
            new[] { typeof(string), typeof(bool) });
    }

    [HarmonyPatch]
    internal static class RequirementsPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "HaveRequirements",
                new[] { typeof(Piece), typeof(Player.RequirementMode) });
        }
        /// <summary>
        /// Each call becomes OpCodes.Call because the Hooks methods are static; the inventory
        /// already on the stack becomes their first argument. If the body held, say, two CountItems
        /// calls, counts would reach 2 and the exception would stop the patch.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            int counts = 0, haves = 0;
            foreach (var instruction in list)
            {
                if (Hooks.Calls(instruction, Hooks.CountOriginal))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Hooks), "Count");
                    counts++;
                }
                else if (Hooks.Calls(instruction, Hooks.HaveOriginal))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Hooks), "Have");
                    haves++;
                }
            }
            if (counts != 1 || haves != 1)
                throw new InvalidOperationException("Unsupported HaveRequirements IL layout.");
            return list;
        }
    }

    [HarmonyPatch]
    internal static class PlacementPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "UpdatePlacement",
                new[] { typeof(bool), typeof(float) });
        }
        /// <summary>
        /// The same pattern as RequirementsPatch: TryPlacePiece and ConsumeResources must each
        /// appear exactly once, or an exception is thrown instead of returning a half-rewritten
        /// body.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var place = AccessTools.Method(typeof(Player), "TryPlacePiece",
                new[] { typeof(Piece) });
            var consume = AccessTools.Method(typeof(Player), "ConsumeResources",
                new[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) });
            int builds = 0, consumes = 0;
            foreach (var instruction in list)
            {
                if (Hooks.Calls(instruction, place))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Hooks), "Build");
                    builds++;
                }
                else if (Hooks.Calls(instruction, consume))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Hooks), "Consume");
                    consumes++;
                }
            }
            if (builds != 1 || consumes != 1)
                throw new InvalidOperationException("Unsupported UpdatePlacement IL layout.");
            return list;
        }
    }

    /// <summary>
    /// HarmonyAfter runs this transpiler after the named patch, so the UiCount call that patch
    /// inserts is already in the instructions seen here.
    /// </summary>
    [HarmonyAfter("au.quarazo.reliablecrafting")]
    [HarmonyPatch]
    internal static class RequirementUiPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var result = new List<CodeInstruction>();
            int counts = 0;
            foreach (var instruction in instructions)
            {
                var method = instruction.operand as MethodInfo;
                // Matched by declaring type name and method name rather than by reference, so no
                // compile-time link to that type is needed.
                if (method != null && method.DeclaringType.FullName == "ReliableCrafting.Hooks" &&
                    method.Name == "UiCount")
                {
                    // CreateDelegate throws if the found method's signature does not match the
                    // Func; the call is then retargeted to CombinedUiCount, which takes the same
                    // parameters, so the stack stays the same.
                    Hooks.CraftUiCount = (Func<Inventory, string, int, bool, bool, int>)
                        Delegate.CreateDelegate(typeof(Func<Inventory, string, int, bool, bool, int>), method);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Hooks), "CombinedUiCount");
                    counts++;
                }
                else if (Hooks.Calls(instruction, Hooks.CountOriginal))
                {
                    // Loading argument slot 3 supplies UiCount's extra bool. Labels and blocks
                    // move to this new first instruction, so jumps that targeted the call now land
                    // on the load and the stack stays balanced.
                    var craft = new CodeInstruction(OpCodes.Ldarg_3);
                    craft.labels.AddRange(instruction.labels);
                    craft.blocks.AddRange(instruction.blocks);
                    instruction.labels.Clear();
                    instruction.blocks.Clear();
                    result.Add(craft);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Hooks), "UiCount");
                    counts++;
                }
                result.Add(instruction);
            }
            // One match in total across both branches: either the other patch's call or the
            // original CountItems call.
            if (counts != 1)
                throw new InvalidOperationException("Unsupported build requirement UI IL layout.");
            return result;
        }
    }

    [HarmonyPatch(typeof(Inventory), "ItemCheated",
        new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) })]
    internal static class CheatedPatch
    {
        // Only ever forces the result to true; an existing true is never cleared.
        static void Postfix(Inventory __instance, ref bool __result)
        {
            if (Plugin.Instance != null && Plugin.Instance.ReservedCheated(__instance))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece", typeof(Piece), typeof(Vector3),
        typeof(Quaternion), typeof(bool), typeof(bool))]
    internal static class SpawnBoundaryPatch
    {
        /// <summary>
        /// Runs before the PlacePiece body, so the plugin is notified on every entry, whatever the
        /// method later does.
        /// </summary>
        static void Prefix(Player __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.PlacementEntered(__instance);
        }
    }
}
