/*
 * Defines a hidden, non-removable marker item while content loads, hands it to the game through
 * the content-pack provider interface, and lets other code stamp spawned masters with it.
 * LoadStaticContentAsync builds the ItemDef and stores it in the private pack.
 * GenerateContentPackAsync copies that pack to the loader's output, and FinalizeAsync only reports
 * completion. The static TemporaryDrone field is shared with other classes, and Mark requires that
 * loading has finished and the catalog has given the item an index.
 */
using System;
using System.Collections;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace ComputationalFacility;

internal sealed class FacilityContent : IContentPackProvider
{
    /// <summary>
    /// Filled by LoadStaticContentAsync and then copied out by GenerateContentPackAsync, so the
    /// loader must run them in that order.
    /// </summary>
    private readonly ContentPack pack = new();
    /// <summary>
    /// Static so Mark and other classes can read it without a provider instance; it stays null
    /// until LoadStaticContentAsync runs.
    /// </summary>
    internal static ItemDef TemporaryDrone;

    public string identifier => "obdeza.computationalfacility";

    internal static void Register(ContentManager.AddContentPackProviderDelegate add)
    {
        add(new FacilityContent());
    }

    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
    {
        TemporaryDrone = ScriptableObject.CreateInstance<ItemDef>();
        TemporaryDrone.name = "ComputationalFacilityTemporaryDrone";
        TemporaryDrone.nameToken = TemporaryDrone.pickupToken =
            TemporaryDrone.descriptionToken = TemporaryDrone.loreToken =
            "Temporary facility drone";
        TemporaryDrone.hidden = true;
        TemporaryDrone.canRemove = false;
        // The tier is written through reflection by field name, so a renamed field in RoR2 fails
        // here at load time.
        AccessTools.Field(typeof(ItemDef), "deprecatedTier")
            .SetValue(TemporaryDrone, ItemTier.NoTier);
        TemporaryDrone.tags = new[]
        {
            (ItemTag)13,
            (ItemTag)12,
            (ItemTag)15,
            (ItemTag)25,
            (ItemTag)44,
            (ItemTag)45,
            (ItemTag)34
        };
        pack.itemDefs.Add(new[] { TemporaryDrone });
        args.ReportProgress(1f);
        // All work is synchronous, so the enumerator ends after its first step.
        yield break;
    }

    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
    {
        ContentPack.Copy(pack, args.output);
        args.ReportProgress(1f);
        yield break;
    }

    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
    {
        args.ReportProgress(1f);
        yield break;
    }

    internal static void Mark(CharacterMaster master)
    {
        // Unity's bool conversion treats destroyed objects as false. itemIndex stays None until
        // the item catalog assigns indexes, so a call made too early throws instead of granting an
        // invalid item.
        if (!master || !master.inventory || !TemporaryDrone ||
            TemporaryDrone.itemIndex == ItemIndex.None)
        {
            throw new InvalidOperationException("Facility drone identity is unavailable before spawn.");
        }
        // Each call adds one more copy, so repeated marking stacks.
        master.inventory.GiveItemPermanent(TemporaryDrone, 1);
    }
}
