/*
 * Keeps the set of drone master prefabs that may be spawned and hands them out in shuffled rounds,
 * so no prefab repeats until every one has been drawn. Prepare rebuilds the set from DroneCatalog,
 * filtering by the name rule, expansion availability and whether the master has a BaseAI. Next
 * draws from a bag that is refilled and shuffled whenever it runs empty. Until Prepare finds at
 * least one prefab, Next returns null.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace ComputationalFacility;

internal sealed class FacilityRoster
{
    private readonly List<GameObject> prefabs = new();
    /// <summary>
    /// Remaining draws of the current round; Prepare clears it so prefabs from an old set are not
    /// handed out.
    /// </summary>
    private readonly List<GameObject> bag = new();
    private readonly System.Random random = new();
    internal int Count => prefabs.Count;

    internal bool Prepare()
    {
        prefabs.Clear();
        bag.Clear();

        foreach (var drone in DroneCatalog.allDroneDefs)
        {
            if (!drone || !drone.bodyPrefab ||
                !FacilityRules.AllowedDrone(drone.bodyPrefab.name))
            {
                continue;
            }
            // The expansion check runs only while a run exists; with no Run.instance,
            // expansion-gated drones are kept.
            if (drone.requiredExpansion &&
                Run.instance &&
                !Run.instance.IsExpansionEnabled(drone.requiredExpansion))
            {
                continue;
            }

            var master = drone.masterPrefab;
            // The master name is filtered separately from the body name, and duplicates are
            // skipped because several drone defs may point at the same master.
            if (master && FacilityRules.AllowedDrone(master.name) &&
                master.GetComponent<BaseAI>() && !prefabs.Contains(master))
            {
                prefabs.Add(master);
            }
        }

        return prefabs.Count > 0;
    }

    internal GameObject Next()
    {
        if (bag.Count == 0)
        {
            bag.AddRange(prefabs);
            // Fisher–Yates shuffle, e.g. with 3 prefabs index 2 swaps with a random slot 0..2,
            // then index 1 with 0..1.
            for (var index = bag.Count - 1; index > 0; index--)
            {
                var swap = random.Next(index + 1);
                var prefab = bag[index];
                bag[index] = bag[swap];
                bag[swap] = prefab;
            }
        }

        // Still empty after a refill only when Prepare kept no prefabs.
        if (bag.Count == 0)
        {
            return null;
        }

        // Drawing from the end makes RemoveAt cheap, since no elements shift.
        var last = bag.Count - 1;
        var selected = bag[last];
        bag.RemoveAt(last);
        return selected;
    }
}
