/*
 * Xunit checks of the drones a cast leases: how many come and where, what marks them, what they
 * leave when killed, and how spawn points and the roster of drone kinds are picked. AllKinds casts
 * and advances time until four kinds have appeared, so later checks can take one of each by name
 * through Kind.
 */
using System.Linq;
using ComputationalFacility;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DroneTests
    {
        /// <summary>Waits in the active phase until each of the four drone kinds has come.</summary>
        static CharacterBody[] AllKinds(Example.Host host)
        {
            host.Cast();
            // The loop gives up after 20 one-second waits even if a kind never comes, so the test
            // fails on its asserts instead of hanging.
            for (int second = 0; second < 20 && host.Leased().Select(b => b.name).Distinct().Count() < 4; second++) host.Wait(1f);
            return host.Leased();
        }

        /// <summary>
        /// First throws when no body name starts with the prefix, so a missing kind fails the test
        /// here.
        /// </summary>
        static CharacterBody Kind(CharacterBody[] bodies, string name) => bodies.First(b => b.name.StartsWith(name));

        [Fact]
        public void ACastSummonsMarkedLeasedDronesInsideTheRadiusUpToTheCapAndRemovesThem()
        {
            using var host = World.Fresh();
            FacilitySettings.Cap.Value = 5;
            FacilitySettings.Duration.Value = 12f;
            AllKinds(host);
            host.Wait(3f);
            var drones = host.Leased();
            // The cap of 5 limits the leased count, and each drone's foot must be within 62.5 of
            // the world origin.
            Assert.Equal(5, drones.Length);
            foreach (var drone in drones)
            {
                Assert.True(drone.master.GetComponent<FacilityDroneLease>());
                Assert.Equal(1, drone.master.inventory.GetItemCountEffective(FacilityContent.TemporaryDrone));
                Assert.True(drone.footPosition.magnitude < 62.5f);
            }
            Assert.Equal(RoR2Content.Equipment.CommandMissile.equipmentIndex, Kind(drones, "EquipmentDrone").master.inventory.currentEquipmentIndex);
            // Six seconds later no leased drone may remain, nor any master that still holds a
            // lease.
            host.Wait(6f);
            Assert.Empty(host.Leased());
            Assert.DoesNotContain(Object.FindObjectsOfType<CharacterMaster>(), m => m.GetComponent<FacilityDroneLease>());
        }

        [Fact]
        public void LeasedDronesLeaveNothingWhileOrdinaryOnesDo()
        {
            using var host = World.Fresh();
            var drones = AllKinds(host);
            var leased = Kind(drones, "Drone2");
            // Asking a leased drone's repair master to respawn its body leaves the same body in
            // place.
            leased.master.GetComponent<DroneRepairMaster>().RespawnBrokenBody();
            Assert.Same(leased, leased.master.GetBody());
            foreach (var drone in drones) drone.healthComponent.TakeDamage(new DamageInfo { damage = 1000f });
            var ordinary = host.Bodies[1];
            ordinary.healthComponent.TakeDamage(new DamageInfo { damage = 1000f });
            // A freshly summoned turret, killed below, shows that ordinary summons still leave
            // their dead form.
            var turret = new MasterSummon { masterPrefab = host.Game.Turret1Master, position = new Vector3(-5f, 0f, 5f), summonerBodyObject = host.Operator.gameObject }.Perform();
            host.Wait(.1f);
            turret.GetBody().healthComponent.TakeDamage(new DamageInfo { damage = 1000f });
            host.Wait(.1f);
            var left = Object.FindObjectsOfType<Transform>().Where(t => !t.parent).Select(t => t.name).ToList();
            // The one wreck expected belongs to the ordinary drone, so none of the killed leased
            // drones left one.
            Assert.Equal(new[] { "Drone2Body wreck" }, left.Where(n => n.EndsWith(" wreck")));
            Assert.Single(left, "Turret1DeadForm(Clone)");
            Assert.Empty(host.Leased());
            // The ordinary drone's master has brought back a living body.
            Assert.True(ordinary.master.GetBody().healthComponent.alive);
        }

        [Fact]
        public void TheSecondaryCountsNoFacilityDrone()
        {
            using var host = World.Fresh();
            AllKinds(host);
            var secondary = host.Operator.GetComponent<SkillLocator>().secondary;
            // The secondary keeps its single charge while facility drones are out, so they do not
            // count against it.
            Assert.Equal(1, secondary.maxStock);
            Assert.Equal(1, secondary.stock);
        }

        [Fact]
        public void PointsMustBeClearAndInSightAndTheRosterDealsEachDroneOnce()
        {
            using var host = World.Fresh();
            var turret = host.Game.Turret1Master;
            // The operator's own position is taken, so a turret cannot stand there; the open spot
            // at (-30, 0, -30) is clear.
            Assert.False(FacilityDrones.Clear(host.Operator.corePosition, turret));
            Assert.True(FacilityDrones.Clear(new Vector3(-30f, 0f, -30f), turret));
            Assert.True(FacilityDrones.FindPoint(Vector3.zero, 62.5f, host.Operator.corePosition, turret, out _));
            // Seen from 5 below the origin, no point within the radius qualifies, so FindPoint
            // fails.
            Assert.False(FacilityDrones.FindPoint(Vector3.zero, 62.5f, Vector3.down * 5f, turret, out _));
            var roster = new FacilityRoster();
            Assert.True(roster.Prepare());
            var dealt = Enumerable.Range(0, 4).Select(_ => roster.Next().name).ToList();
            // Four draws deal each base kind once, in any order, and the fifth repeats one of
            // them.
            Assert.Equal(new[] { "Drone1Master", "Drone2Master", "EquipmentDroneMaster", "Turret1Master" }, dealt.OrderBy(n => n));
            Assert.Contains(roster.Next().name, dealt);
            Run.instance.enabledExpansions.Add(host.Game.Expansion);
            roster.Prepare();
            // Enabling the expansion adds a fifth kind on the next Prepare.
            Assert.Equal(5, roster.Count);
        }
    }
}
