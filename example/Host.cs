/*
 * Hosts the plug-in in a small scene and drives it from text commands. Loader puts each
 * [BepInPlugin] class on its own persistent object. Game builds, once, inactive prefabs for the
 * Operator, an enemy and six drone masters, and fills DroneCatalog with them. Host requests the
 * scene load, then builds Game, loads the plug-in and the content in that order, and finally sets
 * the stage. Every command that advances time goes through PlayerLoop and then Number, which
 * appends new CharacterBody instances to Bodies, so the indices that commands print and accept
 * stay fixed for the session. Status renders HUD labels, bodies, the scene tree the host did not
 * build, playing sounds and camera buffers as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>The loader's part: each [BepInPlugin] class of the plug-in's assembly on its own object.</summary>
    public static class Loader
    {
        /// <summary>
        /// Picks every type in the assembly that derives from BaseUnityPlugin and carries
        /// [BepInPlugin]. Each one gets its own GameObject named after the type's full name.
        /// AddComponent on the active holder runs the plugin's Awake during this call. The returned
        /// holders are the ones Host.Quit later destroys, and an assembly with no such type yields
        /// an empty list.
        /// </summary>
        public static List<GameObject> Load(Assembly assembly)
        {
            var loaded = new List<GameObject>();
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var holder = new GameObject(type.FullName);
                // Keeps the holder alive through scene loads, so loading a scene does not destroy
                // the plug-in.
                Object.DontDestroyOnLoad(holder);
                holder.AddComponent(type);
                loaded.Add(holder);
            }
            return loaded;
        }
    }

    /// <summary>The game's loaded assets: shaders, prefabs and the drone catalog, made once.</summary>
    public sealed class Game
    {
        static Game loaded;
        /// <summary>
        /// Built lazily on first access and then shared. The constructor also overwrites
        /// DroneCatalog.allDroneDefs, so that happens on first access too.
        /// </summary>
        public static Game Instance => loaded ??= new Game();
        public readonly Shader Environment = new Shader("Environment/Standard");
        public readonly Shader Particles = new Shader("Particles/Standard Unlit", "_MainTex", "_Color", "_Mode", "_ColorMode");
        public readonly GameObject OperatorMaster, EnemyMaster, Drone2Master, Turret1Master, TurretDeadForm;
        /// <summary>
        /// Only Drone3's DroneDef points at this expansion; the other five catalog entries have
        /// none.
        /// </summary>
        public readonly ExpansionDef Expansion = ScriptableObject.CreateInstance<ExpansionDef>();

        /// <summary>
        /// Builds the Operator and enemy masters, the dead-form prefab and six drone masters, then
        /// publishes one DroneDef per drone. Every prefab made here stays inactive; Host.Spawn
        /// activates copies of them.
        /// </summary>
        Game()
        {
            OperatorMaster = Master("OperatorMaster", Body("OperatorBody", 110f, .5f, false, typeof(DroneTechController), typeof(GenericSkill), typeof(SkillLocator)), false);
            OperatorMaster.GetComponent<CharacterMaster>().teamIndex = TeamIndex.Player;
            var operatorBody = OperatorMaster.GetComponent<CharacterMaster>().bodyPrefab;
            var secondary = operatorBody.GetComponent<GenericSkill>();
            // The Operator's only GenericSkill holds the drone skill. It is wired as the
            // SkillLocator's secondary, which Status prints as stock/maxStock.
            secondary.skillDef = ScriptableObject.CreateInstance<DroneTechDroneSkillDef>();
            operatorBody.GetComponent<SkillLocator>().secondary = secondary;
            EnemyMaster = Master("EnemyMaster", Body("EnemyBody", 2000f, 1f, false), false);
            EnemyMaster.GetComponent<CharacterMaster>().teamIndex = TeamIndex.Monster;
            // An empty, inactive object that Turret1's death state spawns as its remains.
            TurretDeadForm = Prefab("Turret1DeadForm");
            Drone2Master = Drone("Drone2", true);
            Turret1Master = Drone("Turret1", false);
            // Turret1 is grounded, so Body gave it GenericCharacterDeath; this replaces that with
            // the turret's own death state.
            Turret1Master.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterDeathBehavior>().deathState =
                new EntityStates.Turret1.DeathState { deadFormToSpawnOnDeath = TurretDeadForm };
            var defs = new List<DroneDef>();
            // Drone2Master and Turret1Master are reused here, so the catalog and the Game fields
            // point at the same prefabs. The other four drone masters exist only in the catalog.
            foreach (var master in new[] { Drone("Drone1", false), Drone2Master, Turret1Master, Drone("EquipmentDrone", false), Drone("MegaDrone", false), Drone("Drone3", false) })
            {
                var def = ScriptableObject.CreateInstance<DroneDef>();
                // Strips the suffix that Drone added: "Drone1Master" becomes "Drone1", which lets
                // the Drone3 check below match.
                def.name = master.name.Replace("Master", "");
                def.masterPrefab = master;
                def.bodyPrefab = master.GetComponent<CharacterMaster>().bodyPrefab;
                if (def.name == "Drone3") def.requiredExpansion = Expansion;
                defs.Add(def);
            }
            // Replaces the whole catalog array rather than appending to it.
            DroneCatalog.allDroneDefs = defs.ToArray();
        }

        /// <summary>
        /// Inactive from the start, so components added to the template do not Awake. Instantiate
        /// copies the inactive state, and Spawn switches the copy on.
        /// </summary>
        static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            return prefab;
        }

        /// <summary>
        /// Assembles a body prefab on the entityPrecise layer with health, team, one state machine
        /// and a death behaviour, then adds any extra components in the given order. Flying bodies
        /// get a sphere collider and the drone death state. Grounded ones get a capsule plus the
        /// kinematic motor pair. Example: radius .5 grounded gives a capsule of height 1.5 centred
        /// at y .75, so it spans y 0 to 1.5 and stands on its origin.
        /// </summary>
        static GameObject Body(string name, float health, float radius, bool flying, params Type[] extra)
        {
            var body = Prefab(name);
            body.layer = LayerIndex.entityPrecise.intVal;
            body.AddComponent<NetworkIdentity>();
            var stats = body.AddComponent<CharacterBody>();
            stats.radius = radius;
            stats.isFlying = flying;
            body.AddComponent<HealthComponent>().fullHealth = health;
            body.AddComponent<TeamComponent>();
            body.AddComponent<EntityStateMachine>();
            body.AddComponent<CharacterDeathBehavior>().deathState = flying ? new EntityStates.Drone.DeathState() : new GenericCharacterDeath();
            if (flying)
                body.AddComponent<SphereCollider>().radius = radius;
            else
            {
                var capsule = body.AddComponent<CapsuleCollider>();
                capsule.radius = radius;
                capsule.height = radius * 3f;
                capsule.center = Vector3.up * radius * 1.5f;
                body.AddComponent<KinematicCharacterMotor>();
                body.AddComponent<CharacterMotor>();
            }
            foreach (var type in extra) body.AddComponent(type);
            return body;
        }

        /// <summary>
        /// Wraps a body prefab in a networked master with an inventory and minion ownership. Only
        /// drone masters get BaseAI, so the Operator and the enemy have no AI.
        /// </summary>
        static GameObject Master(string name, GameObject body, bool drone)
        {
            var master = Prefab(name);
            master.AddComponent<NetworkIdentity>();
            master.AddComponent<CharacterMaster>().bodyPrefab = body;
            master.AddComponent<Inventory>();
            master.AddComponent<MinionOwnership>();
            if (drone) master.AddComponent<BaseAI>();
            return master;
        }

        /// <summary>Drones fly, save the grounded turret; Drone2 is repairable.</summary>
        static GameObject Drone(string name, bool repairable)
        {
            // Every drone shares 150 health and radius .7; whether it flies is decided by the name
            // alone.
            var master = Master(name + "Master", Body(name + "Body", 150f, .7f, name != "Turret1"), true);
            // Of the drones the constructor builds, only Drone2 is made repairable.
            if (repairable) master.AddComponent<DroneRepairMaster>();
            return master;
        }
    }

    /// <summary>Keeps the Scene Camera behind and above the body it follows.</summary>
    public sealed class CameraRig : MonoBehaviour
    {
        public Transform target;
        void Update()
        {
            // Unity's null check also fails for a destroyed target, so the camera simply stops
            // moving when the body dies.
            if (!target) return;
            // A fixed world offset that ignores the target's facing. A target at the origin puts
            // the camera at (0, 6, -12), aimed at (0, 1, 0), one unit above the target's pivot.
            transform.position = target.position + new Vector3(0f, 6f, -12f);
            transform.rotation = Quaternion.LookRotation(target.position + Vector3.up - transform.position);
        }
    }

    /// <summary>
    /// The host: loads the plug-in as BepInEx does, loads the game's content, sets the stage and
    /// runs typed commands.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Append-only list of every body seen, so a body's index never changes and commands can
        /// name bodies by number. Destroyed bodies stay in the list as entries that fail Unity's
        /// null check.
        /// </summary>
        public readonly List<CharacterBody> Bodies = new List<CharacterBody>();
        public readonly Game Game;
        public Camera Camera { get; private set; }
        public List<GameObject> Plugins { get; private set; }
        /// <summary>
        /// Objects the host made itself; Status leaves them out of its scene listing.
        /// </summary>
        readonly HashSet<GameObject> stage = new HashSet<GameObject>();

        /// <summary>
        /// Order matters. The scene load is requested first, Game builds its prefabs and drone
        /// catalog, the plug-in's components are added, and content is loaded. Only then is the
        /// stage built, so the plug-in is already present when the run, the network and the bodies
        /// appear.
        /// </summary>
        public Host()
        {
            SceneManager.LoadScene("stage");
            Game = Game.Instance;
            Plugins = Loader.Load(Assembly.Load("ComputationalFacility"));
            ContentManager.LoadContent();
            SetStage();
        }

        /// <summary>
        /// Valid only after SetStage has numbered the bodies; it returns whichever body was
        /// numbered first.
        /// </summary>
        public CharacterBody Operator => Bodies[0];

        GameObject Place(string name, Vector3 position, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.position = position;
            stage.Add(go);
            return go;
        }

        /// <summary>
        /// A static world-layer box, so Height's raycast and grounded bodies land on it. The mesh
        /// has eight vertices at the origin and bounds equal to the collider size, which gives the
        /// renderer an extent without any triangles.
        /// </summary>
        void Solid(string name, Vector3 position, Vector3 size)
        {
            var go = Place(name, position, LayerIndex.world.intVal);
            go.AddComponent<BoxCollider>().size = size;
            var mesh = new Mesh { name = name, vertices = new Vector3[8] };
            mesh.bounds = new Bounds(Vector3.zero, size);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Game.Environment) { name = name };
        }

        /// <summary>Flat ground with one block, a run, the host's network, the player's Operator with one drone, and the Scene Camera.</summary>
        void SetStage()
        {
            // The ground's top sits at y 0 (centre -.5, height 1). The block spans y 0 to 3, x
            // 12.5 to 18.5 and z 34.5 to 40.5.
            Solid("Ground", new Vector3(0f, -.5f, 0f), new Vector3(400f, 1f, 400f));
            Solid("Block", new Vector3(15.5f, 1.5f, 37.5f), new Vector3(6f, 3f, 6f));
            // A post-processing volume with enabled RampFog on the postProcess layer, which the
            // Scene Camera's PostProcessLayer below listens to.
            var fog = Place("Stage post-processing", Vector3.zero, LayerIndex.postProcess.intVal).AddComponent<PostProcessVolume>();
            fog.sharedProfile = ScriptableObject.CreateInstance<PostProcessProfile>();
            fog.sharedProfile.AddSettings<RampFog>().enabled.Override(true);
            Place("Run", Vector3.zero).AddComponent<Run>();
            // StartHost returns the local client, and its connection is handed to the NetworkUser
            // below, which is tied to the Operator's master.
            var client = Place("NetworkManager", Vector3.zero).AddComponent<NetworkManager>().StartHost();
            var master = Spawn(Game.OperatorMaster);
            var user = Place("NetworkUser", Vector3.zero).AddComponent<NetworkUser>();
            user.connectionToClient = client.connection;
            user.master = master;
            // The Operator's body spawns at the origin, on the ground's top face. The drone is
            // then summoned at (3, 3, -2) with this body as its summoner.
            var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            new MasterSummon { masterPrefab = Game.Drone2Master, position = new Vector3(3f, 3f, -2f), rotation = Quaternion.identity, summonerBodyObject = body.gameObject }.Perform();
            var eye = Place("Scene Camera", Vector3.zero);
            Camera = eye.AddComponent<Camera>();
            eye.AddComponent<PostProcessLayer>().volumeLayer = LayerIndex.postProcess.mask;
            eye.AddComponent<AkAudioListener>();
            eye.AddComponent<CameraRig>().target = body.transform;
            // One fixed step lets the spawns settle and numbers the new bodies.
            Wait(Time.fixedDeltaTime);
        }

        /// <summary>A master of the stage, made from its prefab.</summary>
        public CharacterMaster Spawn(GameObject prefab)
        {
            // Spawned at the origin and activated, because every Game prefab is inactive;
            // SpawnBody later places the body itself.
            var master = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
            master.SetActive(true);
            stage.Add(master);
            return master.GetComponent<CharacterMaster>();
        }

        /// <summary>
        /// Keeps first-seen order and never removes entries, which is what keeps body indices
        /// stable. Each call costs the number of known bodies times the number of live instances.
        /// </summary>
        void Number()
        {
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (!Bodies.Contains(body)) Bodies.Add(body);
        }

        public CharacterBody Enemy(float x, float z, bool boss)
        {
            // Enemies are grounded, 2000-health Monster bodies placed at y 0. isBoss is set after
            // spawning, and the following fixed step numbers the new body before it is returned.
            var body = Spawn(Game.EnemyMaster).SpawnBody(new Vector3(x, 0f, z), Quaternion.identity);
            body.isBoss = boss;
            Wait(Time.fixedDeltaTime);
            return body;
        }

        /// <summary>Body A hits body V on the server; then one state period (0.5 s) and a frame pass.</summary>
        public void Hit(int attacker, int victim, float damage)
        {
            // Only damage and attacker are set; every other DamageInfo field keeps its default.
            // Indices go straight into Bodies, so an index past the end throws
            // ArgumentOutOfRangeException.
            Bodies[victim].healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = Bodies[attacker].gameObject });
            Wait(.5f + Time.fixedDeltaTime);
        }

        public void Wait(float seconds)
        {
            // Every command that advances time ends here, so Bodies is refreshed after each one.
            PlayerLoop.Run(seconds);
            Number();
        }

        public void Key(KeyCode key)
        {
            PlayerLoop.PressKey(key);
            Wait(Time.fixedDeltaTime);
        }

        public void Quit()
        {
            // Object.Destroy is deferred to the end of the frame, so one frame runs before the
            // list is cleared. The empty list then keeps Dispose from quitting a second time.
            foreach (var plugin in Plugins) Object.Destroy(plugin);
            PlayerLoop.Frame();
            Plugins.Clear();
        }

        public void Dispose()
        {
            if (Plugins.Count > 0) Quit();
        }

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Run(string line)
        {
            // Words are split on spaces with empty entries dropped, so "hit  0 1  50" still yields
            // Hit(0, 1, 50). Numbers parse with the invariant culture, so "2.5" reads the same in
            // any locale.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            float Value(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
            try
            {
                switch (words[0])
                {
                    case "wait": Wait(Value(1)); return "";
                    // Key names match case-insensitively, so "key space" presses KeyCode.Space. An
                    // unknown name throws ArgumentException and is reported as a bad command.
                    case "key": Key(Enum.Parse<KeyCode>(words[1], true)); return "";
                    case "enemy":
                        // A fourth word of exactly "boss" makes a boss; anything else, or no
                        // fourth word, makes a normal enemy. The reply gives the new body's index,
                        // for example "body 2 EnemyBody at …".
                        var body = Enemy(Value(1), Value(2), words.Length > 3 && words[3] == "boss");
                        return "body " + Bodies.IndexOf(body) + " " + Name(body) + " at " + body.footPosition + "\n";
                    // Indices are cast with truncation, so "1.9" names body 1.
                    case "hit": Hit((int)Value(1), (int)Value(2), Value(3)); return "";
                    case "status": return Status();
                    case "quit": Quit(); return "";
                }
            }
            catch (Exception error) when (error is FormatException || error is IndexOutOfRangeException || error is ArgumentException)
            {
                // Missing words throw IndexOutOfRangeException, bad numbers throw FormatException,
                // and unknown keys or bad body indices throw an ArgumentException subclass. All of
                // these become this reply, while any other exception propagates.
                return "bad command: " + line + "\n";
            }
            // Reached only when the first word matched no case.
            return "unknown command: " + words[0] + "\n";
        }

        /// <summary>
        /// Instantiated copies carry a "(Clone)" suffix: "EnemyBody(Clone)" prints as "EnemyBody".
        /// </summary>
        static string Name(Object o) => o.name.Replace("(Clone)", "");

        /// <summary>
        /// Casts from .1 above the feet straight down, up to 200 units, against world colliders
        /// only, then subtracts that .1. Feet at y 3 over ground topped at 0 hit at 3.1 and print
        /// "3.0"; no hit prints "-".
        /// </summary>
        static string Height(CharacterBody body) =>
            Physics.Raycast(body.footPosition + Vector3.up * .1f, Vector3.down, out var hit, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? (hit.distance - .1f).ToString("F1", CultureInfo.InvariantCulture) : "-";

        /// <summary>The HUD, the bodies, the other objects of the scene, the sounds and the Scene Camera's buffers.</summary>
        public string Status()
        {
            // Sections come in a fixed order: HUD labels, bodies by index, scene roots, playing
            // sounds, then every camera event's buffers.
            var text = new StringBuilder();
            foreach (var label in GUI.lastFrame) text.AppendLine("hud: " + label);
            for (int index = 0; index < Bodies.Count; index++)
            {
                var body = Bodies[index];
                // Destroyed bodies are skipped but keep their index, so the numbering shown never
                // shifts.
                if (!body) continue;
                text.Append(FormattableString.Invariant($"body {index} {Name(body)} team={body.teamComponent.teamIndex} pos={body.footPosition} height={Height(body)} health={body.healthComponent.health:F0}"));
                var locator = body.GetComponent<SkillLocator>();
                if (locator && locator.secondary) text.Append(" secondary=" + locator.secondary.stock + "/" + locator.secondary.maxStock);
                var inventory = body.master ? body.master.inventory : null;
                if (inventory)
                {
                    // Lists every item definition whose effective count in the master's inventory
                    // is above zero, in ContentManager order.
                    foreach (var item in ContentManager.itemDefs.Where(i => inventory.GetItemCountEffective(i) > 0)) text.Append(" item=" + item.name);
                    if (inventory.currentEquipmentIndex != EquipmentIndex.None) text.Append(" equipment=" + RoR2Content.Equipment.CommandMissile.name);
                }
                text.AppendLine();
            }
            // Root objects that the host did not make, that are not plug-in holders and that are
            // not bodies or masters, each printed with its children.
            foreach (var root in Object.FindObjectsOfType<Transform>().Where(t => !t.parent && !stage.Contains(t.gameObject) && !Plugins.Contains(t.gameObject) &&
                !t.GetComponent<CharacterBody>() && !t.GetComponent<CharacterMaster>()))
                Describe(text, root, 0);
            foreach (var sound in AkSoundEngine.Playing)
                text.AppendLine(FormattableString.Invariant($"sound {sound.Name} volume={sound.Volume:F3}"));
            // Walks every CameraEvent value and lists each buffer attached to the Scene Camera,
            // along with its commands.
            foreach (CameraEvent evt in Enum.GetValues(typeof(CameraEvent)))
                foreach (var buffer in Camera.GetCommandBuffers(evt))
                {
                    text.AppendLine("camera buffer \"" + buffer.name + "\" at " + evt + ":");
                    foreach (var command in buffer.commands) text.AppendLine("  " + command);
                }
            return text.ToString();
        }

        static void Describe(StringBuilder text, Transform node, int depth)
        {
            // Two spaces of indent per depth, followed by any renderer state with the mesh's
            // vertex count, any light intensity and any post-processing weight.
            text.Append(new string(' ', depth * 2)).Append("object ").Append(node.name);
            var renderer = node.GetComponent<Renderer>();
            var filter = node.GetComponent<MeshFilter>();
            if (renderer) text.Append(renderer.enabled ? " [drawn" : " [hidden").Append(filter && filter.sharedMesh ? ", " + filter.sharedMesh.vertexCount + " vertices]" : "]");
            var light = node.GetComponent<Light>();
            if (light) text.Append(FormattableString.Invariant($" [light {light.intensity:F2}]"));
            var volume = node.GetComponent<PostProcessVolume>();
            if (volume) text.Append(FormattableString.Invariant($" [post-processing weight {volume.weight:F2}]"));
            text.AppendLine();
            // Children are found by scanning every Transform for this parent, so their order
            // follows FindObjectsOfType rather than sibling order.
            foreach (var child in Object.FindObjectsOfType<Transform>().Where(t => t.parent == node)) Describe(text, child, depth + 1);
        }
    }
}
