/*
 * Places, tracks and removes helper drones and turrets tied to an OperatorDomain, changes vertical
 * motion for characters inside live domains, and draws a full-screen machine-hall projection for
 * cameras near a FacilityVisual. Drone masters carry a FacilityDroneLease, and their bodies carry
 * a FacilityDroneBodyLease. Harmony patches use these markers to block repairs and wreck spawning.
 * FacilityGravity runs after CharacterMotor.PreMove, and FacilityFog and FacilityAlienFog turn off
 * ramp fog where the projection is active. FacilityProjection loads its shaders once, keeps a
 * command buffer for each camera, and rebuilds it after PostProcessLayer.OnPreCull on every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace ComputationalFacility
{
    /// <summary>
    /// Marks a CharacterMaster as a facility drone that belongs to one OperatorDomain. On the
    /// server it destroys the drone once that owner is destroyed or disabled.
    /// </summary>
    public sealed class FacilityDroneLease : MonoBehaviour
    {
        /// <summary>
        /// Set by the code that spawns the drone. A null or destroyed owner counts as gone, so the
        /// drone is removed on the next server tick.
        /// </summary>
        internal OperatorDomain Owner;
        /// <summary>
        /// Becomes true at most once, through BeginRemoval, so FixedUpdate and
        /// FacilityDrones.Remove cannot start a second teardown of the same master.
        /// </summary>
        bool removing;
        /// <summary>
        /// Tags a newly started body so the death-state patches below can recognise it. The
        /// GetComponent check stops a respawned or re-started body from getting duplicate tags.
        /// </summary>
        internal void BodyStarted(CharacterBody body)
        {
            if (body && !body.GetComponent<FacilityDroneBodyLease>())
                body.gameObject.AddComponent<FacilityDroneBodyLease>();
        }
        /// <summary>
        /// Runs only on the server, where it can destroy networked objects. Clients only see the
        /// result.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active || removing) return;
            var master = GetComponent<CharacterMaster>();
            // Reapplied on every tick so that the master is destroyed with its body, even if other
            // code resets the flag.
            master.destroyOnBodyDeath = true;
            if (!Owner || !Owner.isActiveAndEnabled)
                FacilityDrones.Remove(master);
        }
        /// <summary>
        /// Works as a one-shot latch: the first caller gets true and goes on to destroy the drone,
        /// and every later call returns false.
        /// </summary>
        internal bool BeginRemoval()
        {
            if (removing) return false;
            removing = true;
            return true;
        }
    }
    /// <summary>
    /// Empty marker component on a leased drone's body, checked by FacilityNoWreck and
    /// FacilityNoTurretWreck.
    /// </summary>
    public sealed class FacilityDroneBodyLease : MonoBehaviour { }
    /// <summary>
    /// Helpers that find collision-free spawn points for drone prefabs and tear down leased drones
    /// on the server.
    /// </summary>
    internal static class FacilityDrones
    {
        /// <summary>
        /// Only the "Turret1Master" prefab is treated as ground-standing. Every other prefab is
        /// placed in the air.
        /// </summary>
        static bool Grounded(GameObject prefab) =>
            prefab && prefab.name == "Turret1Master";
        /// <summary>
        /// Works out a conservative radius for the body's collision sphere from the body radius and
        /// its capsule or sphere collider, scaled by the largest axis of lossyScale. For example, a
        /// body with radius 1 gives max(1.5, 1.75) = 1.75. A centred capsule with radius .5, height
        /// 2 and scale 1 gives (0 + 1) * 1 + .5 = 1.5, so 1.75 is kept.
        /// </summary>
        static float Clearance(GameObject prefab)
        {
            var master = prefab ? prefab.GetComponent<CharacterMaster>() : null;
            var body = master && master.bodyPrefab ?
                master.bodyPrefab.GetComponent<CharacterBody>() : null;
            // Falls back to 2 when the prefab has no master, no body prefab or no CharacterBody.
            if (!body) return 2f;
            var radius = Mathf.Max(1.5f, body.radius + 0.75f);
            var capsule = body.GetComponent<CapsuleCollider>();
            var sphere = body.GetComponent<SphereCollider>();
            var scale = body.transform.lossyScale;
            var maxScale = Mathf.Max(Mathf.Abs(scale.x),
                Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            if (capsule)
                radius = Mathf.Max(radius,
                    (capsule.center.magnitude +
                    Mathf.Max(capsule.radius, capsule.height * .5f)) * maxScale + .5f);
            if (sphere)
                radius = Mathf.Max(radius,
                    (sphere.center.magnitude + sphere.radius) * maxScale + .5f);
            return radius;
        }
        /// <summary>
        /// Tests whether a body of this prefab would overlap world or precise-entity colliders at
        /// the point. Triggers are ignored.
        /// </summary>
        internal static bool Clear(Vector3 point, GameObject prefab)
        {
            var radius = Clearance(prefab);
            // A grounded turret's point sits on the floor, so the sphere is lifted by its own
            // radius. Without the lift, the floor itself would always count as an overlap.
            var sampledPoint = Grounded(prefab) ?
                point + Vector3.up * radius : point;
            return !Physics.CheckSphere(sampledPoint, radius,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Tries up to 12 random candidates inside the horizontal circle around center. Each
        /// candidate is snapped to the world surface below it, then kept only if it stays within
        /// radius, has room for the body and can be seen from owner. Returns false with
        /// Vector3.zero when every attempt fails.
        /// </summary>
        internal static bool FindPoint(Vector3 center, float radius, Vector3 owner,
            GameObject prefab, out Vector3 result)
        {
            float clearance = Clearance(prefab);
            for (int i = 0; i < 12; i++)
            {
                // Keeps candidates within 78% of the radius. For a radius of 40 this is 31.2
                // units, with a starting height of 4 to 18 units, since .45 * 40 = 18.
                var circle = UnityEngine.Random.insideUnitCircle *
                    radius * .78f;
                var point = center + new Vector3(circle.x,
                    UnityEngine.Random.Range(4f, Mathf.Min(20f,
                    radius * .45f)), circle.y);
                // Casts down from 12 units above the candidate, so a point that starts just under
                // an overhang can still find the surface beneath it. A miss throws away this
                // attempt.
                if (Physics.Raycast(point + Vector3.up * 12f, Vector3.down,
                    out var hit, radius + 24f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                {
                    // Turrets need a nearly flat floor. A normal with y below .85 is rejected.
                    if (Grounded(prefab) && hit.normal.y < .85f) continue;
                    // Turrets sit .15 above the hit point. Flying drones hover 1 to 10 units above
                    // their clearance.
                    point.y = hit.point.y + (Grounded(prefab) ? .15f :
                        UnityEngine.Random.Range(clearance + 1f, clearance + 10f));
                    // The whole body must stay inside the radius. For radius 40 and clearance 2,
                    // the centre distance must be below 38.
                    if ((point - center).magnitude + clearance >= radius)
                        continue;
                    // The line is cast from one unit above the owner's position. A point is kept
                    // only if the owner can see it through world geometry.
                    if (Clear(point, prefab) &&
                        !Physics.Linecast(owner + Vector3.up, point,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        result = point;
                        return true;
                    }
                }
            }
            result = Vector3.zero;
            return false;
        }
        /// <summary>
        /// Server-only teardown of a leased drone. Masters without a lease, or already being
        /// removed, are ignored.
        /// </summary>
        internal static void Remove(CharacterMaster master)
        {
            if (!NetworkServer.active || !master) return;
            var lease = master.GetComponent<FacilityDroneLease>();
            if (!lease || !lease.BeginRemoval()) return;
            var repair = master.GetComponent<DroneRepairMaster>();
            // Repair and revival are turned off before destruction so that no replacement body is
            // spawned while the objects go away.
            if (repair) repair.DoNotRepair = true;
            master.cannotRevive = true;
            var body = master.GetBody();
            if (body) NetworkServer.Destroy(body.gameObject);
            NetworkServer.Destroy(master.gameObject);
        }
    }
    /// <summary>
    /// Skips the drone repair respawn for leased masters. A Harmony prefix that returns false stops
    /// the original method.
    /// </summary>
    [HarmonyPatch(typeof(DroneRepairMaster), "RespawnBrokenBody")]
    static class FacilityNoRepair
    {
        static bool Prefix(DroneRepairMaster __instance) =>
            !__instance.GetComponent<FacilityDroneLease>();
    }
    /// <summary>
    /// Stops a leased drone's death impact from running its server-side wreck logic. A state with
    /// no outer machine is left alone.
    /// </summary>
    [HarmonyPatch(typeof(EntityStates.Drone.DeathState), "OnImpactServer")]
    static class FacilityNoWreck
    {
        static bool Prefix(EntityStates.Drone.DeathState __instance) =>
            !__instance.outer ||
            !__instance.outer.GetComponent<FacilityDroneBodyLease>();
    }
    /// <summary>
    /// Clears the dead form before the turret death state's OnEnter runs, so a leased turret leaves
    /// no wreck.
    /// </summary>
    [HarmonyPatch(typeof(EntityStates.Turret1.DeathState), "OnEnter")]
    static class FacilityNoTurretWreck
    {
        static void Prefix(EntityStates.Turret1.DeathState __instance)
        {
            if (__instance.outer &&
                __instance.outer.GetComponent<FacilityDroneBodyLease>())
                __instance.deadFormToSpawnOnDeath = null;
        }
    }
    /// <summary>
    /// Changes each character's vertical velocity after the motor's PreMove step while any
    /// OperatorDomain is live.
    /// </summary>
    [HarmonyPatch(typeof(CharacterMotor), "PreMove")]
    static class FacilityGravity
    {
        /// <summary>
        /// Bodies with any of these flag bits set are never changed.
        /// </summary>
        const int ExcludedBodyFlags = 81920;
        /// <summary>
        /// Saves the vertical velocity from before PreMove, so the postfix can compare it with
        /// PreMove's result.
        /// </summary>
        static void Prefix(CharacterMotor __instance, out float __state)
        {
            __state = __instance.velocity.y;
        }
        static void Postfix(CharacterMotor __instance,
            float deltaTime, float __state)
        {
            // Costs almost nothing when no domain exists.
            if (OperatorDomain.Live.Count == 0) return;
            var body = __instance.GetComponent<CharacterBody>();
            // Only the simulating side changes motion. Flying, non-gravity, disabled-motor and
            // vehicle-riding bodies are skipped.
            if (!__instance.hasEffectiveAuthority || !body ||
                body.isFlying || __instance.isFlying || !__instance.useGravity ||
                !__instance.Motor || !__instance.Motor.enabled ||
                body.currentVehicle ||
                ((int)body.bodyFlags & ExcludedBodyFlags) != 0) return;
            // A body that carries its own domain may be the floating owner. It gets its airborne
            // vertical speed from PlayerVertical and extra air steering, but no drift.
            var steer = body.GetComponent<OperatorDomain>();
            if (steer && steer.FloatOwner(body))
            {
                var velocity = __instance.velocity;
                if (!__instance.isGrounded)
                {
                    velocity.y = FacilityRules.PlayerVertical(__state,
                        velocity.y);
                    if (!__instance.disableAirControlUntilCollision)
                    {
                        var push = __instance.moveDirection;
                        push.y = 0f;
                        var length = push.magnitude;
                        // While sprinting, a partial stick input is scaled to full length so the
                        // owner reaches full walk speed in the air.
                        if (body.isSprinting && length > 0f && length < 1f)
                            push /= length;
                        var target = push * __instance.walkSpeed;
                        target.y = velocity.y;
                        // Only horizontal speed is steered, because target keeps the vertical
                        // velocity just computed.
                        velocity = Vector3.MoveTowards(velocity, target,
                            FacilityRules.ExtraAirAcceleration(
                            __instance.acceleration, __instance.airControl) *
                            deltaTime);
                    }
                }
                __instance.velocity = velocity;
                return;
            }
            // When domains overlap, the one with the greatest Height decides the drift.
            OperatorDomain selected = null;
            foreach (var owner in OperatorDomain.Live)
                if (owner && owner.isActiveAndEnabled &&
                    owner.Contains(body) && (!selected ||
                    owner.Height > selected.Height))
                    selected = owner;
            if (!selected) return;
            // Bosses float at half the height and half the speed.
            float scale = body.isBoss ? .5f : 1f;
            var support = body.footPosition + Vector3.up * .25f;
            var height = selected.Height * scale;
            // Measures the gap from the feet to the floor below. The ray starts .25 above the
            // feet, and those .25 are taken off again. When no floor is found within reach, the
            // full target height is passed on instead.
            if (Physics.Raycast(support, Vector3.down, out var floor,
                selected.Height * scale + 20f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
                height = Mathf.Max(0f, floor.distance - .25f);
            float targetSpeed = FacilityRules.Drift(height,
                selected.Height * scale, selected.Speed * scale);
            // Above the domain ceiling the body always sinks at .75.
            if (body.corePosition.y > selected.Ceiling) targetSpeed = -.75f;
            // Upward drift stops when solid world geometry lies within radius + 1 above the body's
            // core, so bodies are not pushed into roofs.
            if (targetSpeed > 0f && Physics.Raycast(body.corePosition,
                Vector3.up, body.radius + 1f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
                targetSpeed = 0f;
            // A grounded motor would cancel the upward velocity, so it is briefly ungrounded for
            // .1 s.
            if (__instance.isGrounded && targetSpeed > 0f)
                __instance.Motor.ForceUnground(.1f);
            var drifting = __instance.velocity;
            // Vertical speed moves toward the target at no more than 80 units per second squared.
            // At a deltaTime of .02 that is 1.6 per tick.
            drifting.y = Mathf.MoveTowards(drifting.y, targetSpeed,
                80f * deltaTime);
            __instance.velocity = drifting;
        }
    }
    [HarmonyPatch(typeof(RampFogRenderer), "Render")]
    static class FacilityFog
    {
        /// <summary>
        /// True only for a perspective, non-stereo "Scene Camera" whose FacilityVisual has a visual
        /// weight above .001 while the projection shader loaded. The fog patches and PrepareCamera
        /// use the same camera test.
        /// </summary>
        internal static bool OwnsCamera(
            PostProcessRenderContext context)
        {
            var camera = context.camera;
            if (!camera || camera.name != "Scene Camera" ||
                camera.stereoEnabled || camera.orthographic)
                return false;
            var owner = FacilityVisual.ForCamera(camera);
            return owner && owner.VisualWeight(camera) > .001f &&
                FacilityProjection.Supported;
        }
        [HarmonyPriority(800)]
        [HarmonyBefore("local.alienskies.fog")]
        static bool Prefix(PostProcessRenderContext context)
        {
            if (!OwnsCamera(context)) return true;
            RuntimeUtilities.BlitFullscreenTriangle(context.command,
                context.source, context.destination,
                false, null);
            return false;
        }
    }
    [HarmonyPatch]
    static class FacilityAlienFog
    {
        /// <summary>
        /// Harmony skips this patch when AlienSkies.Plugin.FogActive is not present, so the mod
        /// also works without that plugin.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;
        static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("AlienSkies.Plugin");
            return type == null ? null : AccessTools.Method(type, "FogActive",
                new[] { typeof(PostProcessRenderContext) }, null);
        }
        /// <summary>
        /// Reports AlienSkies fog as inactive on cameras that the facility projection owns.
        /// </summary>
        static void Postfix(PostProcessRenderContext context,
            ref bool __result)
        {
            if (__result && FacilityFog.OwnsCamera(context))
                __result = false;
        }
    }
    /// <summary>
    /// Owns the projection and scenery-mask shaders and one command buffer for each scene camera.
    /// Ensure loads the shaders once, PrepareCamera rebuilds the commands on each frame, and
    /// Release or ReleaseOwner undoes the camera changes.
    /// </summary>
    internal static class FacilityProjection
    {
        /// <summary>
        /// State kept for each camera. AddedDepth records whether this code turned on the depth
        /// texture, so Dispose only takes back what it added.
        /// </summary>
        sealed class Frame
        {
            internal Camera Camera;
            internal PostProcessLayer Layer;
            internal FacilityVisual Owner;
            internal bool AddedDepth, Reported;
            internal CommandBuffer Commands;
            internal PropertySheetFactory Sheets;
        }
        static Shader projection, sceneryShader;
        static Material sceneryCoverage;
        /// <summary>
        /// attempted stops Ensure from loading more than once until Release clears it. reported
        /// limits the camera-setup error to one log entry.
        /// </summary>
        static bool attempted, reported;
        static readonly Dictionary<Camera, Frame> frames =
            new Dictionary<Camera, Frame>();
        static readonly int sceneryMask = Shader.PropertyToID("_FacSceneryMask");
        /// <summary>
        /// Reading this property triggers the one-time shader load.
        /// </summary>
        internal static bool Supported
        {
            get
            {
                Ensure();
                return projection;
            }
        }
        /// <summary>
        /// Loads the projection shader from an embedded asset bundle, but only on Direct3D 11. The
        /// scenery-mask shader is optional: if it fails, a warning is logged and the projection is
        /// kept. If the projection fails, everything is cleared and projection stays null.
        /// </summary>
        static void Ensure()
        {
            if (attempted) return;
            attempted = true;
            if (SystemInfo.graphicsDeviceType !=
                GraphicsDeviceType.Direct3D11)
                return;
            AssetBundle projectionBundle = null;
            try
            {
                using (var stream = typeof(Plugin).Assembly
                    .GetManifestResourceStream(
                    "ComputationalFacility.FacilityProjection"))
                {
                    if (stream == null)
                        throw new InvalidOperationException(
                            "Missing Computational Facility shader resource");
                    // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                    // until the buffer is full or the stream ends. A short read is treated as a
                    // failure.
                    var bytes = new byte[(int)stream.Length];
                    int read = 0, current;
                    while (read < bytes.Length && (current = stream.Read(
                        bytes, read, bytes.Length - read)) > 0) read += current;
                    if (read != bytes.Length)
                        throw new EndOfStreamException();
                    projectionBundle = AssetBundle.LoadFromMemory(bytes);
                }
                if (!projectionBundle)
                    throw new InvalidOperationException(
                        "Computational Facility shader bundle did not load");
                projection = projectionBundle.LoadAsset<Shader>(
                    "assets/survivordomains/facilityprojection.shader");
                if (!projection || !projection.isSupported)
                    throw new InvalidOperationException(
                        "Computational Facility shader unsupported");
                try
                {
                    using (var stream = typeof(Plugin).Assembly
                        .GetManifestResourceStream(
                        "ComputationalFacility.HorizonSceneryMask"))
                    {
                        if (stream == null)
                            throw new InvalidOperationException(
                                "Missing scenery coverage resource");
                        var bytes = new byte[(int)stream.Length];
                        int read = 0, current;
                        while (read < bytes.Length && (current = stream.Read(
                            bytes, read, bytes.Length - read)) > 0) read += current;
                        if (read != bytes.Length)
                            throw new EndOfStreamException();
                        var bundle = AssetBundle.LoadFromMemory(bytes);
                        if (!bundle)
                            throw new InvalidOperationException(
                                "Scenery coverage bundle did not load");
                        try
                        {
                            sceneryShader = bundle.LoadAsset<Shader>(
                                "assets/survivordomains/horizonscenerymask.shader");
                        }
                        finally
                        {
                            // Unload(false) frees the bundle but keeps the shader that was already
                            // loaded.
                            bundle.Unload(false);
                        }
                        if (!sceneryShader || !sceneryShader.isSupported)
                            throw new InvalidOperationException(
                                "Scenery coverage shader unsupported");
                        sceneryCoverage = new Material(sceneryShader);
                        sceneryCoverage.SetColor("_EhzMaskWhite", Color.white);
                    }
                }
                catch (Exception e)
                {
                    if (sceneryCoverage) UnityEngine.Object.Destroy(sceneryCoverage);
                    sceneryCoverage = null;
                    if (sceneryShader) UnityEngine.Object.Destroy(sceneryShader);
                    sceneryShader = null;
                    Plugin.Log.LogWarning(
                        "Computational Facility scenery mask unavailable; " +
                        "retaining machine hall and server racks: " + e);
                }
                Plugin.Log.LogInfo(
                    "Computational Facility visual v2: computational machine hall, " +
                    "protected scenery coverage and native depth preserved.");
            }
            catch (Exception e)
            {
                if (sceneryCoverage) UnityEngine.Object.Destroy(sceneryCoverage);
                sceneryCoverage = null;
                if (sceneryShader) UnityEngine.Object.Destroy(sceneryShader);
                sceneryShader = null;
                if (projection) UnityEngine.Object.Destroy(projection);
                projection = null;
                Plugin.Log.LogError(
                    "Computational Facility projection unavailable: " + e);
            }
            finally
            {
                // Runs on success and on failure. The projection shader survives, because false
                // leaves loaded assets in place.
                if (projectionBundle) projectionBundle.Unload(false);
            }
        }
        /// <summary>
        /// Sets up each scene camera just before post-processing culls it.
        /// </summary>
        [HarmonyPatch(typeof(PostProcessLayer), "OnPreCull")]
        static class PrepareCamera
        {
            [HarmonyPriority(800)]
            static void Prefix(PostProcessLayer __instance)
            {
                var camera = __instance.GetComponent<Camera>();
                if (!camera || camera.name != "Scene Camera") return;
                var owner = camera.stereoEnabled || camera.orthographic ?
                    null : FacilityVisual.ForCamera(camera);
                Frame frame;
                frames.TryGetValue(camera, out frame);
                if ((frame == null ? null : frame.Owner) != owner)
                    __instance.OnVolumeSettingsChanged();
            }
            [HarmonyPriority(Priority.Last)]
            static void Postfix(PostProcessLayer __instance)
            {
                try
                {
                    Prepare(__instance.GetComponent<Camera>(), __instance);
                }
                catch (Exception e)
                {
                    if (!reported)
                    {
                        reported = true;
                        Plugin.Log.LogError(
                            "Computational Facility camera setup failed: " + e);
                    }
                    Release();
                    attempted = true;
                }
            }
        }
        /// <summary>
        /// Rebuilds the camera's command buffer for this frame. First it writes an optional
        /// scenery-coverage mask, then copies the camera target to a temporary texture. Finally it
        /// blits the copy back through the projection shader, using the native camera depth.
        /// </summary>
        static void Prepare(Camera camera, PostProcessLayer layer)
        {
            if (!camera || camera.name != "Scene Camera") return;
            var visual = camera.stereoEnabled || camera.orthographic ?
                null : FacilityVisual.ForCamera(camera);
            Frame frame;
            // Without an owner or a shader, any existing frame is torn down and post-processing is
            // refreshed.
            if (!visual || !Supported)
            {
                if (frames.TryGetValue(camera, out frame))
                {
                    Dispose(frame);
                    frames.Remove(camera);
                    layer.OnVolumeSettingsChanged();
                }
                return;
            }
            if (!frames.TryGetValue(camera, out frame))
            {
                frame = new Frame { Camera = camera, Layer = layer,
                    Commands = new CommandBuffer(),
                    Sheets = new PropertySheetFactory() };
                frame.Commands.name =
                    "Computational Facility machine hall and circuit surfaces";
                frames.Add(camera, frame);
                // The buffer is attached once and then refilled each frame. It runs before
                // transparent geometry, so effects drawn afterward appear on top of the hall.
                camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha,
                    frame.Commands);
            }
            if (frame.Owner != visual)
            {
                frame.Owner = visual;
                frame.Reported = false;
                layer.OnVolumeSettingsChanged();
            }
            // The projection reads camera depth, so the depth texture is forced on. The flag lets
            // Dispose turn it off again.
            if ((camera.depthTextureMode &
                DepthTextureMode.Depth) == 0)
            {
                frame.AddedDepth = true;
                camera.depthTextureMode |= DepthTextureMode.Depth;
            }
            var command = frame.Commands;
            command.Clear();
            Upload(frame);
            // The coverage mask is drawn only where its render target can share the camera's depth
            // buffer: deferred rendering, or forward rendering without MSAA. An MSAA target
            // texture always turns it off.
            bool coverageAvailable = sceneryCoverage &&
                (camera.actualRenderingPath ==
                    RenderingPath.DeferredShading ||
                    (!camera.allowMSAA || QualitySettings.antiAliasing <= 1));
            if (camera.targetTexture && camera.targetTexture.antiAliasing > 1)
                coverageAvailable = false;
            if (coverageAvailable)
            {
                command.GetTemporaryRT(sceneryMask, camera.scaledPixelWidth,
                    camera.scaledPixelHeight, 0, FilterMode.Point,
                    RenderTextureFormat.ARGB32);
                // The mask is drawn with the camera's depth buffer, and only colour is cleared.
                // Scenery is therefore masked only where it is the visible surface.
                command.SetRenderTarget(sceneryMask,
                    BuiltinRenderTextureType.CameraTarget);
                command.ClearRenderTarget(false, true, Color.clear);
                FacilityScenery.RecordScenery(command, camera, sceneryCoverage);
                command.SetGlobalTexture(sceneryMask, sceneryMask);
            }
            else
                command.SetGlobalTexture(sceneryMask, Texture2D.blackTexture);
            command.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // The camera target is copied first, because the shader cannot sample the buffer it
            // writes to.
            int temp = Shader.PropertyToID("_FacilitySource");
            command.GetTemporaryRT(temp, camera.scaledPixelWidth,
                camera.scaledPixelHeight, 0, FilterMode.Bilinear,
                camera.allowHDR ? RenderTextureFormat.DefaultHDR :
                RenderTextureFormat.Default);
            RuntimeUtilities.BlitFullscreenTriangle(command,
                BuiltinRenderTextureType.CameraTarget, temp);
            RuntimeUtilities.BlitFullscreenTriangle(command, temp,
                BuiltinRenderTextureType.CameraTarget,
                BuiltinRenderTextureType.CameraTarget,
                frame.Sheets.Get(projection), 0);
            command.ReleaseTemporaryRT(temp);
            if (coverageAvailable)
                command.ReleaseTemporaryRT(sceneryMask);
        }
        /// <summary>
        /// Sends per-frame camera and domain values as shader globals. The view-ray corners are
        /// scaled so that each ray's component along the camera forward axis is 1. The shader can
        /// then rebuild any pixel's ray as origin + u * right + v * up.
        /// </summary>
        static void Upload(Frame frame)
        {
            var camera = frame.Camera;
            var visual = frame.Owner;
            var command = frame.Commands;
            var axis = camera.transform.forward;
            var p0 = camera.ViewportPointToRay(
                new Vector3(0f, 0f, 0f)).direction;
            var p1 = camera.ViewportPointToRay(
                new Vector3(1f, 0f, 0f)).direction;
            var up = camera.ViewportPointToRay(
                new Vector3(0f, 1f, 0f)).direction;
            // The .0001 floor stops a divide by zero when a ray is at right angles to the forward
            // axis.
            p0 /= Mathf.Max(.0001f, Vector3.Dot(p0, axis));
            p1 /= Mathf.Max(.0001f, Vector3.Dot(p1, axis));
            up /= Mathf.Max(.0001f, Vector3.Dot(up, axis));
            // The w components carry the pixel width and height in scaled pixels.
            command.SetGlobalVector("_FacRayOrigin", new Vector4(
                p0.x, p0.y, p0.z, camera.scaledPixelWidth));
            var right = p1 - p0;
            var topEdge = up - p0;
            command.SetGlobalVector("_FacRayRight", new Vector4(
                right.x, right.y, right.z, camera.scaledPixelHeight));
            command.SetGlobalVector("_FacRayUp",
                new Vector4(topEdge.x, topEdge.y,
                    topEdge.z, 0f));
            command.SetGlobalVector("_FacCamera",
                camera.transform.position);
            var domain = visual.transform.position;
            command.SetGlobalVector("_FacDomain",
                new Vector4(domain.x, domain.y, domain.z,
                    visual.RealmRadius));
            float weight = visual.VisualWeight(camera);
            command.SetGlobalVector("_FacState",
                new Vector4(visual.RealmAge, weight,
                    visual.CollapseProgress, 0f));
            // Visual intensity is clamped to the range 0 to 1.5. A setting of 2 is sent as 1.5.
            command.SetGlobalVector("_FacCosmic",
                new Vector4(1f, Plugin.Clamp(
                    Plugin.VisualIntensity.Value, 0f, 1.5f),
                    visual.CollapseProgress, 0f));
            command.SetGlobalVector("_FacRight",
                camera.transform.right);
            command.SetGlobalVector("_FacUp",
                camera.transform.up);
            command.SetGlobalVector("_FacForward",
                axis);
            command.SetGlobalVector("_FacParams",
                new Vector4(camera.farClipPlane,
                    visual.RealmOpening, Plugin.Clamp(
                    Plugin.VisualIntensity.Value, 0f, 1.5f), 0f));
            // Logs the rendering path and mask availability once for each camera and owner,
            // because Prepare clears Reported when the owner changes.
            if (!frame.Reported)
            {
                frame.Reported = true;
                Plugin.Log.LogInfo(
                    "Computational Facility visual v2: data hall, " +
                    "scenery-only circuit plating, native camera depth; path=" +
                    camera.actualRenderingPath + "; mask=" + (bool)sceneryCoverage);
            }
        }
        /// <summary>
        /// Detaches and frees the buffer and sheets. The depth texture is turned off only if this
        /// code turned it on and the post-process layer does not request depth itself.
        /// </summary>
        static void Dispose(Frame frame)
        {
            if (frame.Camera && frame.Commands != null)
                frame.Camera.RemoveCommandBuffer(
                    CameraEvent.BeforeForwardAlpha, frame.Commands);
            if (frame.Commands != null)
            {
                frame.Commands.Release();
                frame.Commands = null;
            }
            if (frame.Sheets != null)
            {
                frame.Sheets.Release();
                frame.Sheets = null;
            }
            if (frame.AddedDepth && frame.Camera &&
                (!frame.Layer || (frame.Layer.cameraDepthFlags &
                    DepthTextureMode.Depth) == 0))
                frame.Camera.depthTextureMode &=
                    ~DepthTextureMode.Depth;
        }
        /// <summary>
        /// Drops frames owned by the given visual, and frames whose camera was destroyed. Keys are
        /// collected first because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        internal static void ReleaseOwner(FacilityVisual owner)
        {
            var stale = new List<Camera>();
            foreach (var pair in frames)
                if (pair.Value.Owner == owner || !pair.Key)
                {
                    if (pair.Value.Layer)
                        pair.Value.Layer.OnVolumeSettingsChanged();
                    Dispose(pair.Value);
                    stale.Add(pair.Key);
                }
            foreach (var camera in stale) frames.Remove(camera);
        }
        /// <summary>
        /// Tears down every frame and destroys the loaded shaders and material. Resetting attempted
        /// lets the next Supported check load them again.
        /// </summary>
        internal static void Release()
        {
            foreach (var pair in frames)
            {
                if (pair.Value.Layer)
                    pair.Value.Layer.OnVolumeSettingsChanged();
                Dispose(pair.Value);
            }
            frames.Clear();
            if (sceneryCoverage) UnityEngine.Object.Destroy(sceneryCoverage);
            sceneryCoverage = null;
            if (sceneryShader) UnityEngine.Object.Destroy(sceneryShader);
            sceneryShader = null;
            if (projection) UnityEngine.Object.Destroy(projection);
            projection = null;
            attempted = false;
        }
    }
}
