/*
 * Records draw calls that render the level's opaque scenery with a supplied coverage material into
 * a command buffer, leaving out characters, pickups, interactables, effects, projectiles, scene
 * exits and the facility's own objects. Refresh rescans every renderer in the scene at most every
 * half second of unscaled time, sorting them by layer, shader name and an atmosphere test, and
 * caches each kept one with its shared materials. RecordScenery refreshes that cache, rebuilds the
 * gameplay exclusion set on every call, then culls each cached surface against the camera and
 * draws its opaque submeshes. All state is static and shared; Shutdown empties it and resets the
 * timer so the next call rescans at once.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ComputationalFacility;

internal static class FacilityScenery
{
    /// <summary>
    /// Snapshot taken at scan time; the position of each entry in Materials is the submesh index
    /// passed to DrawRenderer.
    /// </summary>
    private sealed class Surface
    {
        internal Renderer Renderer;
        internal Material[] Materials;
        internal bool Atmosphere;
        internal bool Clutter;
    }

    private static readonly List<Surface> surfaces = new();
    /// <summary>
    /// Renderers belonging to live gameplay objects; rebuilt on every RecordScenery call so newly
    /// spawned objects are excluded at once, unlike the half-second surface cache.
    /// </summary>
    private static readonly HashSet<Renderer> gameplay = new();
    /// <summary>
    /// Scratch list reused by every Protect call.
    /// </summary>
    private static readonly List<Renderer> children = new();
    private static readonly Plane[] planes = new Plane[6];
    /// <summary>
    /// Compared with unscaled time, so rescans continue while the game is paused or slowed.
    /// </summary>
    private static float nextScan;

    private static void Protect(Component component)
    {
        if (!component)
        {
            return;
        }

        children.Clear();
        // Passing true includes inactive children, so renderers that are switched on later are
        // already protected.
        component.GetComponentsInChildren(true, children);
        foreach (var renderer in children)
        {
            if (renderer)
            {
                gameplay.Add(renderer);
            }
        }
    }

    private static void CollectGameplay()
    {
        gameplay.Clear();
        foreach (var body in CharacterBody.readOnlyInstancesList)
        {
            Protect(body);
            if (body && body.modelLocator)
            {
                // The model transform is protected too, covering the model's renderers and not
                // only those under the body's own object.
                Protect(body.modelLocator.modelTransform);
            }
        }

        foreach (var interactable in InterfaceInstanceTracker<IInteractable>.GetInstancesList())
        {
            // The cast yields null for implementers that are not Components, and Protect then
            // returns without doing anything.
            Protect(interactable as Component);
        }
        foreach (var pickup in InstanceTracker.GetInstancesList<PickupDropletController>())
        {
            Protect(pickup);
        }
        foreach (var exit in InstanceTracker.GetInstancesList<SceneExitController>())
        {
            Protect(exit);
        }
    }

    private static void Refresh()
    {
        // Throttle: a full FindObjectsOfType scan runs at most once per 0.5 s.
        if (Time.unscaledTime < nextScan)
        {
            return;
        }

        nextScan = Time.unscaledTime + 0.5f;
        surfaces.Clear();
        foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (!renderer)
            {
                continue;
            }
            // Mesh and billboard renderers are always candidates; particle renderers qualify only
            // when they pass the atmosphere test.
            var candidate = renderer is MeshRenderer ||
                renderer is BillboardRenderer;
            var atmosphere = IsAtmosphere(renderer);
            var clutter = false;
            candidate |= atmosphere && renderer is ParticleSystemRenderer ||
                clutter && renderer is LineRenderer;
            if (!candidate || renderer.GetComponentInParent<GenericPickupController>() ||
                renderer.GetComponentInParent<EffectComponent>() ||
                renderer.GetComponentInParent<CharacterBody>() ||
                renderer.GetComponentInParent<RoR2.Projectile.ProjectileController>())
            {
                continue;
            }

            // Tests the renderer's layer bit against the world mask plus bit 0, so objects on
            // layer 0 also count, e.g. layer 0 gives 1 & (mask | 1) = 1.
            var worldLayer = ((1 << renderer.gameObject.layer) &
                ((int)LayerIndex.world.mask | 1)) != 0;
            var sceneryShader = false;
            foreach (var material in renderer.sharedMaterials)
            {
                if (!material || !material.shader)
                {
                    continue;
                }
                // Shader names are lowercased so the substring and prefix checks ignore case.
                var shader = material.shader.name.ToLowerInvariant();
                sceneryShader |= shader.Contains("terrain") ||
                    shader.Contains("environment/") || shader.Contains("speedtree") ||
                    shader.StartsWith("nature/") ||
                    shader.StartsWith("hopoo games/deferred/");
            }
            var kept = worldLayer || sceneryShader || atmosphere;
            if (!kept)
            {
                continue;
            }

            var facility = false;
            // Any MonoBehaviour from the ComputationalFacility namespace on the renderer or its
            // parents, including inactive ones, marks it as the facility's own object.
            foreach (var behaviour in renderer.GetComponentsInParent<MonoBehaviour>(true))
            {
                if (behaviour && behaviour.GetType().Namespace == "ComputationalFacility")
                {
                    facility = true;
                    break;
                }
            }
            if (facility || renderer.GetComponentInParent<FacilityVisual>() ||
                renderer.GetComponentInParent<ShopTerminalBehavior>() ||
                renderer.GetComponentInParent<Highlight>())
            {
                continue;
            }
            surfaces.Add(new Surface
            {
                Renderer = renderer,
                Materials = renderer.sharedMaterials,
                Atmosphere = atmosphere,
                Clutter = clutter
            });
        }
    }

    private static bool IsAtmosphere(Renderer renderer)
    {
        var transparent = false;
        foreach (var material in renderer.sharedMaterials)
        {
            // A render queue of 3000 or more is Unity's transparent range; opaque-only renderers
            // are never atmosphere.
            transparent |= material && material.renderQueue >= 3000;
        }
        if (!transparent)
        {
            return false;
        }

        // Walks from the renderer up to the scene root, so a matching name on any parent counts.
        for (var current = renderer.transform; current; current = current.parent)
        {
            var name = current.name.ToLowerInvariant();
            if (name.StartsWith("alienskies-") || name.Contains("cloud") ||
                name.Contains("fog") || name.Contains("mist") ||
                name == "low atmospheric wisps")
            {
                return true;
            }
        }
        return false;
    }

    internal static void RecordScenery(CommandBuffer commands, Camera camera,
        Material coverage)
    {
        Refresh();
        CollectGameplay();
        GeometryUtility.CalculateFrustumPlanes(camera, planes);

        foreach (var surface in surfaces)
        {
            var renderer = surface.Renderer;
            // Atmosphere surfaces stay in the cache but are never drawn here; only enabled mesh
            // renderers outside the gameplay set, on a layer this camera renders and with bounds
            // inside its frustum, get through.
            if (renderer is not MeshRenderer || !renderer || !renderer.enabled ||
                renderer.forceRenderingOff || surface.Atmosphere ||
                gameplay.Contains(renderer) ||
                (camera.cullingMask & (1 << renderer.gameObject.layer)) == 0 ||
                !GeometryUtility.TestPlanesAABB(planes, renderer.bounds))
            {
                continue;
            }

            for (var index = 0; index < surface.Materials.Length; index++)
            {
                var material = surface.Materials[index];
                // Queues above 2500 lie past Unity's opaque geometry range, so transparent
                // submeshes are skipped.
                if (!material || material.renderQueue > 2500 || !material.shader)
                {
                    continue;
                }
                var shader = material.shader.name.ToLowerInvariant();
                // Foliage shaders are skipped even though the speedtree and nature prefixes can
                // qualify a renderer as scenery during the scan.
                if (shader.Contains("speedtree") || shader.Contains("grass") ||
                    shader.Contains("foliage") || shader.Contains("nature/"))
                {
                    continue;
                }
                // Draws only this submesh with the coverage material, using shader pass 0.
                commands.DrawRenderer(renderer, coverage, index, 0);
            }
        }
    }

    internal static void Shutdown()
    {
        surfaces.Clear();
        gameplay.Clear();
        children.Clear();
        // Zero makes the next Refresh rescan immediately.
        nextScan = 0f;
    }
}
