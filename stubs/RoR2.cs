// Stand-in for the game's code (namespaces RoR2 and EntityStates): bodies, masters, health and
// damage, teams, the run, content loading, drones and their catalog, summoning, skills, entity
// states, and the gameplay types the plug-in checks for. Only the members the plug-in and its host
// call, in their plainest working form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using KinematicCharacterController;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster }
    [Flags] public enum BodyFlags { None = 0 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }
    public enum ItemTag { Any }

    public static class TeamManager
    {
        public static bool IsTeamEnemy(TeamIndex teamA, TeamIndex teamB) => teamA != teamB;
    }

    public sealed class LayerIndex
    {
        public int intVal { get; private set; }
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 13 };
        public static readonly LayerIndex postProcess = new LayerIndex { intVal = 20 };
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public sealed class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public static event Action<CharacterBody> onBodyStartGlobal;
        public float baseDamage = 12f, levelDamage = 2.4f, level = 1f, radius = 1f;
        public bool isFlying, isBoss, isSprinting;
        public BodyFlags bodyFlags;
        public VehicleSeat currentVehicle;
        public CharacterMaster master { get; internal set; }
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public bool isPlayerControlled => master && NetworkUser.readOnlyInstancesList.Any(u => u && u.master == master);
        /// <summary>The body's origin is at its feet; its core is one radius above them.</summary>
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up * radius;
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        void Start()
        {
            onBodyStartGlobal?.Invoke(this);
            if (master) master.OnBodyStart(this);
        }
    }

    public sealed class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public bool rejected;
    }

    public sealed class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly CharacterBody attackerBody, victimBody;
        public readonly TeamIndex attackerTeamIndex = TeamIndex.None, victimTeamIndex = TeamIndex.None;
        public readonly float damageDealt, combinedHealthBeforeDamage;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim.GetComponent<CharacterBody>();
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (victimBody && victimBody.teamComponent) victimTeamIndex = victimBody.teamComponent.teamIndex;
            if (attackerBody && attackerBody.teamComponent) attackerTeamIndex = attackerBody.teamComponent.teamIndex;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float fullHealth = 100f;
        public float health { get; private set; }
        public bool alive => health > 0f;
        void Awake() { health = fullHealth; }
        /// <summary>Server only. A rejected hit deals nothing; a body left at no health dies.</summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive) return;
            var before = health;
            var dealt = damageInfo.rejected ? 0f : Math.Min(damageInfo.damage, health);
            health -= dealt;
            GlobalEventManager.ServerDamageDealt(new DamageReport(damageInfo, this, dealt, before));
            if (alive) return;
            var body = GetComponent<CharacterBody>();
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            if (body.master) body.master.OnBodyDeath(body);
            Destroy(gameObject);
        }
    }

    /// <summary>Enters a copy of the death state on the body's state machine.</summary>
    public sealed class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityState deathState;
        internal void OnDeath()
        {
            if (deathState == null) return;
            var machine = GetComponent<EntityStateMachine>();
            if (machine) machine.SetState(deathState.Copy());
        }
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public EntityState state { get; private set; }
        public void SetState(EntityState newState)
        {
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }
    }

    public sealed class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public sealed class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public void GiveItemPermanent(ItemDef itemDef, int count) => items[itemDef.itemIndex] = GetItemCountEffective(itemDef) + count;
        public int GetItemCountEffective(ItemDef itemDef) => itemDef && items.TryGetValue(itemDef.itemIndex, out var count) ? count : 0;
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex) => currentEquipmentIndex = newEquipmentIndex;
    }

    public sealed class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public bool destroyOnBodyDeath, cannotRevive;
        public event Action<CharacterBody> onBodyStart;
        CharacterBody body;
        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public CharacterBody GetBody() => body;
        /// <summary>Server only: the body of the player who owns this master answers to that player.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var instance = Object.Instantiate(bodyPrefab, position, rotation);
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            var team = instance.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            var user = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.master == this);
            var identity = instance.GetComponent<NetworkIdentity>();
            if (user && identity) identity.clientAuthorityOwner = user.connectionToClient;
            instance.SetActive(true);
            return body;
        }
        internal void OnBodyStart(CharacterBody started) => onBodyStart?.Invoke(started);
        internal void OnBodyDeath(CharacterBody dead)
        {
            var repair = GetComponent<DroneRepairMaster>();
            if (repair && !repair.DoNotRepair) repair.RespawnBrokenBody();
            if (destroyOnBodyDeath) Destroy(gameObject);
        }
    }

    /// <summary>Brings a repairable drone back when its body dies.</summary>
    public sealed class DroneRepairMaster : MonoBehaviour
    {
        public bool DoNotRepair;
        public string NetworkrequestedBySlotName { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RespawnBrokenBody()
        {
            var master = GetComponent<CharacterMaster>();
            var broken = master.GetBody();
            master.SpawnBody(broken ? broken.footPosition : transform.position, Quaternion.identity);
        }
    }

    public sealed class MasterSummon
    {
        public GameObject masterPrefab, summonerBodyObject;
        public Vector3 position;
        public Quaternion rotation;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit, useAmbientLevel, propogateMinionOwnership;
        public Action<CharacterMaster> preSpawnSetupCallback;
        public CharacterMaster Perform()
        {
            var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            var instance = Object.Instantiate(masterPrefab, position, rotation);
            instance.SetActive(true);
            var master = instance.GetComponent<CharacterMaster>();
            preSpawnSetupCallback?.Invoke(master);
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            else if (summoner && summoner.teamComponent) master.teamIndex = summoner.teamComponent.teamIndex;
            if (summoner && summoner.master)
                (master.minionOwnership ? master.minionOwnership : instance.AddComponent<MinionOwnership>()).ownerMaster = summoner.master;
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public sealed class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => instances;
        public NetworkConnection connectionToClient;
        public CharacterMaster master;
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
    }

    public sealed class Run : NetworkBehaviour
    {
        public static Run instance;
        public List<ExpansionDef> enabledExpansions = new List<ExpansionDef>();
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);
    }

    public sealed class DroneDef : ScriptableObject
    {
        public GameObject bodyPrefab, masterPrefab;
        public ExpansionDef requiredExpansion;
    }

    public static class DroneCatalog
    {
        public static DroneDef[] allDroneDefs = new DroneDef[0];
    }

    /// <summary>Holds the living bodies of the drones its body's master owns.</summary>
    public sealed class DroneTechController : MonoBehaviour
    {
        public List<CharacterBody> AllDroneBodies = new List<CharacterBody>();
        void FixedUpdate()
        {
            AllDroneBodies.Clear();
            var owner = GetComponent<CharacterBody>().master;
            if (!owner) return;
            foreach (var drone in CharacterBody.readOnlyInstancesList)
                if (drone && drone.master && drone.master.minionOwnership && drone.master.minionOwnership.ownerMaster == owner &&
                    drone.healthComponent && drone.healthComponent.alive)
                    AllDroneBodies.Add(drone);
        }
    }

    public sealed class CharacterMotor : NetworkBehaviour
    {
        public Vector3 velocity, moveDirection;
        public float walkSpeed = 7f, acceleration = 80f, airControl = .25f;
        public bool isFlying, useGravity = true, disableAirControlUntilCollision;
        public bool isGrounded { get; private set; }
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
        void FixedUpdate()
        {
            if (!hasEffectiveAuthority) return;
            PreMove(Time.fixedDeltaTime);
            Move(Time.fixedDeltaTime);
        }
        /// <summary>Steers toward the wanted walk, with air control in the air, then applies gravity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void PreMove(float deltaTime)
        {
            var target = moveDirection * walkSpeed;
            target.y = velocity.y;
            velocity = Vector3.MoveTowards(velocity, target, acceleration * (isGrounded ? 1f : airControl) * deltaTime);
            if (!isGrounded && useGravity) velocity += Physics.gravity * deltaTime;
        }
        /// <summary>Moves by the velocity and lands on world colliders, unless forced off the ground.</summary>
        void Move(float deltaTime)
        {
            var from = transform.position;
            var next = from + velocity * deltaTime;
            isGrounded = false;
            if (velocity.y <= 0f && (!Motor || Time.time >= Motor.ungroundedUntil) &&
                Physics.Raycast(new Vector3(next.x, from.y + .5f, next.z), Vector3.down, out var ground, .55f + from.y - next.y, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                next.y = ground.point.y;
                velocity.y = 0f;
                isGrounded = true;
            }
            transform.position = next;
        }
    }

    public sealed class ModelLocator : MonoBehaviour { public Transform modelTransform; }
    public sealed class VehicleSeat : MonoBehaviour { }
    public sealed class EffectComponent : MonoBehaviour { }
    public sealed class ShopTerminalBehavior : MonoBehaviour { }
    public sealed class Highlight : MonoBehaviour { }
    public interface IInteractable { }

    public sealed class GenericPickupController : MonoBehaviour, IInteractable
    {
        void OnEnable() { InterfaceInstanceTracker<IInteractable>.GetInstancesList().Add(this); }
        void OnDisable() { InterfaceInstanceTracker<IInteractable>.GetInstancesList().Remove(this); }
    }
    public sealed class PickupDropletController : MonoBehaviour
    {
        void OnEnable() { InstanceTracker.GetInstancesList<PickupDropletController>().Add(this); }
        void OnDisable() { InstanceTracker.GetInstancesList<PickupDropletController>().Remove(this); }
    }
    public sealed class SceneExitController : MonoBehaviour
    {
        void OnEnable() { InstanceTracker.GetInstancesList<SceneExitController>().Add(this); }
        void OnDisable() { InstanceTracker.GetInstancesList<SceneExitController>().Remove(this); }
    }

    public static class InstanceTracker
    {
        static class Of<T> { internal static readonly List<T> list = new List<T>(); }
        public static List<T> GetInstancesList<T>() => Of<T>.list;
    }

    public static class InterfaceInstanceTracker<T>
    {
        static readonly List<T> list = new List<T>();
        public static List<T> GetInstancesList() => list;
    }

    public struct Wave
    {
        public float amplitude, frequency, cycleOffset;
    }

    /// <summary>Shakes nearby cameras; the stand-in keeps its settings only.</summary>
    public sealed class ShakeEmitter : MonoBehaviour
    {
        public float duration, radius;
        public Wave wave;
        public bool amplitudeTimeDecay;
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
    }

    public class ItemDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public bool hidden, canRemove = true;
        public ItemTier deprecatedTier;
        public ItemTag[] tags = new ItemTag[0];
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
    }

    public static class RoR2Content
    {
        public static class Equipment
        {
            public static EquipmentDef CommandMissile;
        }
    }
}

namespace RoR2.UI
{
    public static class ConsoleWindow
    {
        /// <summary>
        /// Always false in this stub, so the console never counts as open; in the game a player can
        /// open it, and this reports whether it is shown.
        /// </summary>
        public static bool IsShown() => false;
    }

    public static class ChatBox
    {
        /// <summary>
        /// Always false in this stub, so the chat box never counts as open; in the game it becomes
        /// active while a player is typing into it.
        /// </summary>
        public static bool IsActive => false;
    }
}

namespace RoR2.CharacterAI
{
    public sealed class BaseAI : MonoBehaviour { }
}

namespace RoR2.Projectile
{
    public sealed class ProjectileController : MonoBehaviour { }
}

namespace RoR2.ExpansionManagement
{
    public sealed class ExpansionDef : ScriptableObject { }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 1f;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) { }
    }

    /// <summary>One stock for each drone the Operator owns, refilled one at a time.</summary>
    public class DroneTechDroneSkillDef : SkillDef
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetMaxStock(GenericSkill skillSlot)
        {
            var controller = skillSlot.GetComponent<DroneTechController>();
            return controller ? controller.AllDroneBodies.Count : base.GetMaxStock(skillSlot);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            var controller = skillSlot.GetComponent<DroneTechController>();
            if (!controller) return;
            var drones = controller.AllDroneBodies;
            // A lost drone takes one stock each step; a missing one comes back after the recharge.
            if (skillSlot.stock > drones.Count) skillSlot.stock--;
            else if (skillSlot.stock < drones.Count && (skillSlot.rechargeStopwatch += deltaTime) >= baseRechargeInterval)
            {
                skillSlot.rechargeStopwatch = 0f;
                skillSlot.stock++;
            }
        }
    }
}

namespace RoR2
{
    public sealed class GenericSkill : MonoBehaviour
    {
        public Skills.SkillDef skillDef;
        public int stock;
        public float rechargeStopwatch;
        public int maxStock { get; private set; }
        void FixedUpdate()
        {
            if (!skillDef) return;
            maxStock = skillDef.GetMaxStock(this);
            skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }
    }

    public sealed class SkillLocator : MonoBehaviour
    {
        public GenericSkill secondary;
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ProgressArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) => progress = value;
    }
    public sealed class LoadStaticContentAsyncArgs : ProgressArgs { }
    public sealed class GetContentPackAsyncArgs : ProgressArgs { public ContentPack output = new ContentPack(); }
    public sealed class FinalizeAsyncArgs : ProgressArgs { }

    public sealed class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) => assets.AddRange(newAssets);
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ContentPack
    {
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public static void Copy(ContentPack src, ContentPack dest) => dest.itemDefs.Add(src.itemDefs.ToArray());
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static ItemDef[] itemDefs { get; private set; } = new ItemDef[0];

        /// <summary>
        /// The game's load: its own equipment, then each provider's three steps run to the end, then
        /// each item of the packs gets its index.
        /// </summary>
        public static void LoadContent()
        {
            RoR2Content.Equipment.CommandMissile = ScriptableObject.CreateInstance<EquipmentDef>();
            RoR2Content.Equipment.CommandMissile.name = "CommandMissile";
            RoR2Content.Equipment.CommandMissile.equipmentIndex = 0;
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack>();
            foreach (var provider in providers)
            {
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Run(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            }
            itemDefs = packs.SelectMany(p => p.itemDefs).ToArray();
            for (int index = 0; index < itemDefs.Length; index++) itemDefs[index].itemIndex = (ItemIndex)index;
        }
        static void Run(IEnumerator steps)
        {
            while (steps.MoveNext()) { }
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        public virtual void OnEnter() { }
        internal EntityState Copy() => (EntityState)MemberwiseClone();
    }

    public class GenericCharacterDeath : EntityState { }
}

namespace EntityStates.Drone
{
    /// <summary>The drone falls where it died and leaves a wreck there.</summary>
    public class DeathState : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active) OnImpactServer(transform.position);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnImpactServer(Vector3 contactPoint)
        {
            new GameObject(gameObject.name.Replace("(Clone)", "") + " wreck").transform.position = contactPoint;
        }
    }
}

namespace EntityStates.Turret1
{
    public class DeathState : GenericCharacterDeath
    {
        public GameObject deadFormToSpawnOnDeath;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (deadFormToSpawnOnDeath && NetworkServer.active)
                Object.Instantiate(deadFormToSpawnOnDeath, transform.position, transform.rotation).SetActive(true);
        }
    }
}
