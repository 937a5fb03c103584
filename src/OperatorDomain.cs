/*
 * Gives a character a charge that fills as it deals damage, and lets it spend a full charge on a
 * timed domain that summons allied drones around where it stood. On the server, AddCharge fills a
 * FacilityCharge on the master. ActivateServer spends a full charge to build serverCast,
 * FixedUpdate places and summons drones, and EndServer removes them and broadcasts the end.
 * Clients rebuild shownCast from broadcast state in Show, and Cue drives visuals, the HUD and the
 * Contains/FloatOwner range checks. Both sides time a cast as Freeze plus Expansion, then the
 * active Duration. CastId and cue sequence numbers let stale or repeated messages be dropped.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace ComputationalFacility
{
    public sealed class OperatorDomain : MonoBehaviour
    {
        /// <summary>
        /// Instances are added in Awake and removed only in OnDestroy, so disabled instances remain
        /// listed.
        /// </summary>
        internal static readonly List<OperatorDomain> Live = new List<OperatorDomain>();

        private CharacterBody body;
        /// <summary>
        /// Stored on the master's GameObject rather than this body, and looked up or created lazily
        /// by Account.
        /// </summary>
        private FacilityCharge account;
        /// <summary>
        /// The server's own cast, null whenever no cast is running, which other code treats as the
        /// idle state.
        /// </summary>
        private DomainMessage serverCast;
        private DomainMessage shownCast;
        private FacilityVisual visual;
        private readonly List<CharacterMaster> drones = new List<CharacterMaster>();
        private readonly FacilityRoster roster = new FacilityRoster();
        private GameObject dronePrefab;
        /// <summary>
        /// sequence counts casts issued here; shownSequence is the highest CastId a client has
        /// accepted; cueSequence and shownCue do the same for cues within one cast.
        /// </summary>
        private uint sequence, shownSequence, cueSequence, shownCue;
        private float began, nextSpawn, spawnAt, nextSync, requestAfter, serverRequestAfter, shownAt, localCharge;
        private float interval, height, speed;
        private int cap, shownCount, summoned, failedPlacements;
        /// <summary>
        /// ended starts true, so nothing counts as shown until Show accepts a cast.
        /// </summary>
        private bool pending, ended = true;
        private Vector3 pendingPoint;
        private Scene castScene;
        bool Alive => body && body.healthComponent && body.healthComponent.alive;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            Live.Add(this);
        }
        /// <summary>
        /// Returns null if the body or master is gone, and callers treat that as a reason to return
        /// early.
        /// </summary>
        FacilityCharge Account()
        {
            if (!account && body && body.master)
            {
                account = body.master.GetComponent<FacilityCharge>();
                if (!account) account = body.master.gameObject.AddComponent<FacilityCharge>();
            }
            return account;
        }
        internal void AddCharge(float dealt)
        {
            // Charge does not build while a cast is running.
            if (!Alive || serverCast != null || !Account()) return;
            // Damage at the current level; e.g. baseDamage 12, levelDamage 2.4, level 3 gives 12 +
            // 2.4 * 2 = 16.8, and Max keeps levels below 1 from lowering it.
            float max = body.baseDamage + body.levelDamage * Mathf.Max(0f, body.level - 1f);
            account.Fraction = ChargeRules.Add(account.Fraction, dealt, max, Plugin.Clamp(FacilitySettings.Charge.Value, 1f, 10000f));
        }
        internal void ActivateServer()
        {
            // Server only, with a half-second throttle on unscaled time, so held or repeated
            // requests are dropped.
            if (!NetworkServer.active || !Alive || !Account() || !Run.instance || !body.teamComponent || Time.unscaledTime < serverRequestAfter) return;
            if (serverCast != null || account.Fraction < 1f) return;
            serverRequestAfter = Time.unscaledTime + 0.5f;
            // Returns before anything is reset, so a failed roster keeps the full charge.
            if (!roster.Prepare())
            {
                Plugin.Log.LogError("Computational Facility: no eligible native drones available; cast not consumed.");
                return;
            }
            // Clears drones left from any earlier cast before the new one starts.
            EndServer();
            if (visual) { Destroy(visual.gameObject); visual = null; }
            account.Fraction = 0f;
            float open = Plugin.Clamp(Plugin.ExpansionSeconds.Value, 0.2f, 12f);
            // Capping freeze at open - 0.1 keeps Expansion at least 0.1; e.g. open 0.2 allows a
            // freeze of at most 0.1.
            float freeze = Plugin.Clamp(Plugin.FreezeSeconds.Value, 0f, Mathf.Min(2f, open - 0.1f));
            interval = Plugin.Clamp(FacilitySettings.Interval.Value, 0.2f, 5f);
            cap = Mathf.Clamp(FacilitySettings.Cap.Value, 1, 60);
            height = Plugin.Clamp(FacilitySettings.LiftHeight.Value, 1f, 12f);
            speed = Plugin.Clamp(FacilitySettings.LiftSpeed.Value, 0.25f, 5f);
            began = Time.time; castScene = SceneManager.GetActiveScene();
            serverCast = new DomainMessage
            {
                Body = body.netId, Center = body.footPosition,
                Radius = Plugin.Clamp(FacilitySettings.Radius.Value, 10f, 100f),
                Duration = Plugin.Clamp(FacilitySettings.Duration.Value, 1f, 60f),
                Freeze = freeze, Expansion = open - freeze,
                Collapse = Plugin.Clamp(Plugin.CollapseSeconds.Value, 0.2f, 8f),
                CastId = ++sequence, TickInterval = interval
            };
            cueSequence = 0u; summoned = 0; failedPlacements = 0;
            // open equals Freeze + Expansion, so no drone is scheduled before the active phase.
            nextSpawn = began + open; pending = false;
            // State goes out at once, then every half second from FixedUpdate.
            SendState(); nextSync = Time.time + 0.5f;
            Plugin.Log.LogInfo("Computational Facility activated: " + serverCast.CastId +
                "; drone varieties=" + roster.Count + "; radius=" + serverCast.Radius + "; cap=" + cap);
        }
        void Update()
        {
            // Runs every frame while dead or outside a run, so the cast and visuals stay torn
            // down.
            if (!Alive || !Run.instance)
            { if (NetworkServer.active) EndServer(); ClearPresentation(); return; }
            // Client-side expiry starts the collapse instead of destroying the visual.
            if (shownCast != null && Time.time - shownAt >= shownCast.Freeze + shownCast.Expansion + shownCast.Duration) FinishPresentation();
            // Input counts only on the controlling client, unpaused, with console and chat closed
            // and the cursor hidden.
            bool local = body.hasEffectiveAuthority && Time.timeScale > 0f && !RoR2.UI.ConsoleWindow.IsShown() &&
                !RoR2.UI.ChatBox.IsActive && !Cursor.visible;
            // localCharge comes from server state, so the key works only after the server has
            // reported a full charge and no cast is shown.
            if (local && Time.unscaledTime >= requestAfter && ended && localCharge >= 1f &&
                Input.GetKeyDown(FacilitySettings.Key.Value))
            { requestAfter = Time.unscaledTime + 0.5f; FacilitySystem.Request(body); }
        }
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            // && binds tighter than ||, so the scene and duration checks apply only while a cast
            // exists.
            if (!Alive || !Run.instance || serverCast != null && (SceneManager.GetActiveScene() != castScene ||
                Time.time >= began + serverCast.Freeze + serverCast.Expansion + serverCast.Duration)) EndServer();
            // Sent even with no cast running, so clients keep receiving the charge value.
            if (Time.time >= nextSync && Account()) { SendState(); nextSync = Time.time + 0.5f; }
            if (serverCast == null) return;
            PruneDrones();
            // Summoning is split in two: a point is picked and cued first, then 0.3 s later the
            // cap and placement are checked again before the summon.
            if (pending && Time.time >= spawnAt)
            {
                pending = false;
                if (drones.Count < cap && FacilityDrones.Clear(pendingPoint, dronePrefab))
                {
                    CharacterMaster master = null;
                    try
                    {
                        // TrackBeforeSpawn runs as the pre-spawn callback, so the master is
                        // tracked before its body exists; exceptions are logged so the fixed
                        // update keeps running.
                        master = new MasterSummon
                        {
                            masterPrefab = dronePrefab, position = pendingPoint,
                            rotation = Quaternion.identity, summonerBodyObject = gameObject,
                            teamIndexOverride = body.teamComponent.teamIndex,
                            ignoreTeamMemberLimit = true,
                            useAmbientLevel = true, propogateMinionOwnership = false,
                            preSpawnSetupCallback = TrackBeforeSpawn
                        }.Perform();
                        if (!master) Plugin.Log.LogWarning("Computational Facility drone summon returned no master.");
                        else summoned++;
                    }
                    catch (Exception error)
                    { Plugin.Log.LogError("Computational Facility summon failed: " + error); }
                }
            }
            if (!pending && FacilityRules.CanSchedule(Time.time - began, nextSpawn - began,
                serverCast.Freeze + serverCast.Expansion, serverCast.Duration,
                drones.Count, cap))
            {
                nextSpawn = Time.time + interval;
                dronePrefab = roster.Next();
                // A failed placement still pushes nextSpawn one interval ahead and is counted for
                // the end-of-cast log.
                if (FacilityDrones.FindPoint(serverCast.Center, serverCast.Radius, body.corePosition, dronePrefab, out pendingPoint))
                {
                    pending = true; spawnAt = Time.time + 0.3f;
                    FacilitySystem.BroadcastCue(this, new FacilityCue { Body = body.netId, CastId = serverCast.CastId, Sequence = ++cueSequence, Point = pendingPoint });
                }
                else failedPlacements++;
            }
        }
        /// <summary>
        /// Marks each summoned master as temporary: a lease links it back to this owner, and it
        /// cannot be revived, is destroyed when its body dies and is never repaired. The equipment
        /// drone variant gets CommandMissile, and the repair slot name records the owner's netId
        /// and the CastId.
        /// </summary>
        void TrackBeforeSpawn(CharacterMaster master)
        {
            drones.Add(master);
            FacilityDroneLease lease = master.gameObject.AddComponent<FacilityDroneLease>();
            lease.Owner = this;
            master.onBodyStart += lease.BodyStarted;
            FacilityContent.Mark(master);
            if (master.name.StartsWith("EquipmentDroneMaster", StringComparison.Ordinal) && master.inventory)
                master.inventory.SetEquipmentIndex(RoR2Content.Equipment.CommandMissile.equipmentIndex);
            master.cannotRevive = true;
            master.destroyOnBodyDeath = true;
            DroneRepairMaster repair = master.GetComponent<DroneRepairMaster>();
            if (repair)
            {
                repair.DoNotRepair = true;
                repair.NetworkrequestedBySlotName = "ComputationalFacility:" + body.netId + ":" + serverCast.CastId;
            }
        }
        void PruneDrones()
        {
            // Iterates backwards so RemoveAt does not skip entries; destroyed or dead drones are
            // also handed to FacilityDrones.Remove.
            for (int index = drones.Count - 1; index >= 0; index--)
            {
                CharacterMaster master = drones[index];
                CharacterBody droneBody = master ? master.GetBody() : null;
                if (!master || !droneBody || !droneBody.healthComponent || !droneBody.healthComponent.alive)
                { drones.RemoveAt(index); FacilityDrones.Remove(master); }
            }
        }
        void SendState()
        {
            // With no cast running, it sends an Ended message under the last CastId so clients
            // finish that cast.
            DomainMessage cast = serverCast ?? new DomainMessage { Body = body.netId, CastId = sequence, Ended = true };
            // Age lets clients work out the start time locally as Time.time - Age.
            if (serverCast != null) cast.Age = Time.time - began;
            FacilitySystem.Broadcast(this, new FacilityState
            { Cast = cast, Charge = Account() ? account.Fraction : 0f, Count = drones.Count, Height = height, Speed = speed });
        }
        /// <summary>
        /// Charge and count always update. CastIds are handled in order: older ones are ignored, an
        /// Ended one finishes the presentation, a repeat of the current one is ignored, and a newer
        /// one replaces it. E.g. with shownSequence 3, an Ended 3 collapses the visual and a 4
        /// starts a new one.
        /// </summary>
        internal void Show(FacilityState data)
        {
            localCharge = Mathf.Clamp01(data.Charge); shownCount = data.Count;
            if (data.Cast.CastId < shownSequence) return;
            if (data.Cast.Ended) { shownSequence = data.Cast.CastId; FinishPresentation(); return; }
            if (data.Cast.CastId == shownSequence) return;
            ClearPresentation(); shownSequence = data.Cast.CastId; shownCue = 0u;
            shownCast = new DomainMessage
            {
                Center = data.Cast.Center, Radius = data.Cast.Radius, Duration = data.Cast.Duration,
                Freeze = data.Cast.Freeze, Expansion = data.Cast.Expansion, Collapse = data.Cast.Collapse,
                Age = data.Cast.Age, CastId = data.Cast.CastId
            };
            // Back-dates the local start by the server's age, so a client that joins mid-cast
            // lines up with the remaining time.
            shownAt = Time.time - data.Cast.Age; height = data.Height; speed = data.Speed; ended = false;
            // Headless processes skip visuals but keep the timing state that Contains relies on.
            if (Application.isBatchMode) return;
            try { visual = FacilityVisual.Create(shownCast); }
            catch (Exception error) { Plugin.Log.LogError("Computational Facility visuals: " + error); }
        }
        internal void Cue(FacilityCue data)
        {
            // Drops cues after the end, cues for another cast, and duplicate or out-of-order cues.
            if (ended || data.CastId != shownSequence || data.Sequence <= shownCue) return;
            shownCue = data.Sequence;
            if (visual) visual.Materialize(data.Point);
        }
        /// <summary>
        /// True only for living, non-player enemies of the owner's team, during the active window,
        /// within the sphere around Center. Squared distances are compared, so radius 20 means
        /// sqrMagnitude &lt;= 400.
        /// </summary>
        internal bool Contains(CharacterBody target)
        {
            if (ended || shownCast == null || !Alive || !target || !target.healthComponent ||
                !target.healthComponent.alive || target.isPlayerControlled || !body.teamComponent || !target.teamComponent ||
                !TeamManager.IsTeamEnemy(body.teamComponent.teamIndex, target.teamComponent.teamIndex)) return false;
            float age = Time.time - shownAt;
            if (age < shownCast.Freeze + shownCast.Expansion || age >= shownCast.Freeze + shownCast.Expansion + shownCast.Duration) return false;
            return (target.corePosition - shownCast.Center).sqrMagnitude <= shownCast.Radius * shownCast.Radius;
        }
        internal float Height => height;
        /// <summary>
        /// Same window and sphere test as Contains, but only for the owning body itself.
        /// </summary>
        internal bool FloatOwner(CharacterBody target)
        {
            if (target != body || ended || shownCast == null || !Alive) return false;
            float age = Time.time - shownAt;
            if (age < shownCast.Freeze + shownCast.Expansion || age >= shownCast.Freeze + shownCast.Expansion + shownCast.Duration) return false;
            return (target.corePosition - shownCast.Center).sqrMagnitude <= shownCast.Radius * shownCast.Radius;
        }
        internal float Speed => speed;
        /// <summary>
        /// Sits 0.7 radius above Center, e.g. radius 30 gives 21 units. It reads shownCast, which
        /// may be null.
        /// </summary>
        internal float Ceiling => shownCast.Center.y + shownCast.Radius * 0.7f;
        /// <summary>
        /// Drones are removed even when no cast exists. The final Ended state is sent before
        /// serverCast is cleared, because SendState reads it.
        /// </summary>
        void EndServer()
        {
            pending = false;
            for (int index = drones.Count - 1; index >= 0; index--) FacilityDrones.Remove(drones[index]);
            drones.Clear();
            if (serverCast == null) return;
            Plugin.Log.LogInfo("Computational Facility ended: cast=" + serverCast.CastId +
                "; summoned=" + summoned + "; blocked placements=" + failedPlacements + "; owned drones removed.");
            serverCast.Ended = true; SendState(); serverCast = null;
        }
        /// <summary>
        /// Keeps shownCast and lets the visual collapse; ClearPresentation destroys it at once.
        /// </summary>
        void FinishPresentation()
        {
            ended = true;
            if (visual) visual.BeginCollapse();
        }
        void ClearPresentation()
        {
            ended = true;
            if (visual) Destroy(visual.gameObject);
            visual = null; shownCast = null;
        }
        /// <summary>
        /// Ends the server cast and clears visuals, but the instance stays in Live until OnDestroy.
        /// </summary>
        void OnDisable() { if (NetworkServer.active) EndServer(); ClearPresentation(); }
        void OnDestroy() { Live.Remove(this); }
        void OnGUI()
        {
            if (!Alive || !body.hasEffectiveAuthority) return;
            // Remaining time covers freeze and expansion too, so during expansion it exceeds
            // Duration.
            float remaining = !ended && shownCast != null ? Mathf.Max(0f, shownCast.Freeze + shownCast.Expansion + shownCast.Duration - (Time.time - shownAt)) : 0f;
            string label;
            if (remaining > 0f)
                label = Time.time - shownAt < shownCast.Freeze + shownCast.Expansion
                ? "EXPANDING" : Mathf.CeilToInt(remaining) + "s | " + shownCount + " DRONES";
            else
                label = localCharge >= 1f ? "READY [" + FacilitySettings.Key.Value + "]"
                    : Mathf.FloorToInt(localCharge * 100f) + "% - Deal damage";
            float width = 420f, x = Screen.width * .5f - width * .5f, y = Screen.height - 170;
            GUI.Box(new Rect(x, y, width, 50), "COMPUTATIONAL FACILITY | " + label);
            Color old = GUI.color;
            GUI.color = new Color(.015f, .035f, .08f, .95f);
            GUI.DrawTexture(new Rect(x + 12f, y + 29f, width - 24f, 10f), Texture2D.whiteTexture);
            GUI.color = new Color(.08f, .85f, 1f);
            // The bar shows remaining / Duration once active, e.g. 4 s left of 10 fills 40%;
            // during expansion it clamps to full, and when idle it shows the charge.
            float fraction = remaining > 0f ? Mathf.Clamp01(remaining / shownCast.Duration) : localCharge;
            GUI.DrawTexture(new Rect(x + 12f, y + 29f, (width - 24f) * fraction, 10f), Texture2D.whiteTexture);
            GUI.color = old;
            if (FloatOwner(body))
                GUI.Label(new Rect(x, y - 23f, width, 23f), "LOW GRAVITY: floaty jumps, free movement");
        }
    }
}
