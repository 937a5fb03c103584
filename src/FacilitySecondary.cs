/*
 * Makes the drone skill's secondary slot count only drones that are not facility drones when it
 * sets its capacity and refill. Two Harmony transpilers rewrite DroneTechDroneSkillDef: in
 * GetMaxStock the loaded AllDroneBodies list is passed through ForCapacity, and in OnFixedUpdate
 * each List Count call becomes a call to Count with the slot. For any slot that is not the owner's
 * secondary, both helpers return the unchanged list or its plain count. A drone is left out if its
 * body or master carries a lease component or its master holds the TemporaryDrone item. Each
 * transpiler throws if it matches a different number of sites than expected, so the patch fails
 * instead of applying partially.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace ComputationalFacility;

internal static class FacilitySecondary
{
    private static bool Applies(GenericSkill slot)
    {
        var locator = slot ? slot.GetComponent<SkillLocator>() : null;
        // A null slot, or a slot that is not exactly its SkillLocator's secondary, does not apply.
        return locator && locator.secondary == slot;
    }
    private static bool Eligible(CharacterBody drone)
    {
        if (!drone || drone.GetComponent<FacilityDroneBodyLease>())
        {
            return false;
        }
        var master = drone.master;
        if (!master || !master.inventory || master.GetComponent<FacilityDroneLease>())
        {
            return false;
        }
        // If the marker item has not loaded, no drone is eligible, so the secondary slot counts
        // zero drones.
        return FacilityContent.TemporaryDrone &&
            master.inventory.GetItemCountEffective(FacilityContent.TemporaryDrone) == 0;
    }

    internal static int Count(List<CharacterBody> drones, GenericSkill slot)
    {
        if (!Applies(slot))
        {
            return drones.Count;
        }

        var count = 0;
        foreach (var drone in drones)
        {
            if (Eligible(drone))
            {
                count++;
            }
        }
        return count;
    }

    internal static List<CharacterBody> ForCapacity(List<CharacterBody> drones,
        GenericSkill slot)
    {
        if (!Applies(slot))
        {
            return drones;
        }

        // Stays null while every drone qualifies, so the original list is returned without
        // copying; at the first ineligible drone the earlier ones are copied, e.g. [A, B
        // ineligible, C] gives [A, C].
        List<CharacterBody> eligible = null;
        for (var index = 0; index < drones.Count; index++)
        {
            if (!Eligible(drones[index]))
            {
                if (eligible == null)
                {
                    eligible = new List<CharacterBody>(drones.Count);
                    for (var copied = 0; copied < index; copied++)
                    {
                        eligible.Add(drones[copied]);
                    }
                }
                continue;
            }
            eligible?.Add(drones[index]);
        }
        return eligible ?? drones;
    }
}

[HarmonyPatch(typeof(DroneTechDroneSkillDef), nameof(DroneTechDroneSkillDef.GetMaxStock))]
internal static class FacilitySecondaryCapacity
{
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var droneBodies = AccessTools.Field(typeof(DroneTechController), "AllDroneBodies");
        var replacements = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld &&
                Equals(instruction.operand, droneBodies))
            {
                replacements++;
                // The field load is kept, then argument 1 is pushed as the slot, and the call
                // turns list and slot into the filtered list, leaving the stack as the original
                // code expects.
                yield return instruction;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                    AccessTools.Method(typeof(FacilitySecondary), nameof(FacilitySecondary.ForCapacity)));
            }
            else
            {
                yield return instruction;
            }
        }

        // Exactly one AllDroneBodies load must be rewritten.
        if (replacements != 1)
        {
            throw new InvalidOperationException("Operator capacity hook no longer matches the native drone count.");
        }
    }
}

[HarmonyPatch(typeof(DroneTechDroneSkillDef), nameof(DroneTechDroneSkillDef.OnFixedUpdate))]
internal static class FacilitySecondaryRefill
{
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var count = AccessTools.PropertyGetter(typeof(List<CharacterBody>), nameof(List<CharacterBody>.Count));
        var replacements = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(count))
            {
                replacements++;
                // The copy keeps the original instruction's labels and blocks, so branches that
                // targeted the Count call still land here; the list stays on the stack and the
                // static Count(list, slot) returns an int just as get_Count did.
                yield return new CodeInstruction(instruction) { opcode = System.Reflection.Emit.OpCodes.Ldarg_1, operand = null };
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                    AccessTools.Method(typeof(FacilitySecondary), nameof(FacilitySecondary.Count)));
            }
            else
            {
                yield return instruction;
            }
        }

        // Exactly two Count calls must be rewritten.
        if (replacements != 2)
        {
            throw new InvalidOperationException("Operator refill hook no longer matches the native drone counts.");
        }
    }
}
