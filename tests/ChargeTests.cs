/*
 * Xunit checks of the charge meter and its activation. Damage from the operator or its minions
 * fills the meter, scaled by level, and the HUD text in GUI.lastFrame shows the percentage or
 * readiness. The meter is then spent by a cast, kept when no drone qualifies, and guarded against
 * a client naming a body it does not own. The last test round-trips FacilityState through its
 * serializer. Most tests start from World.Fresh, advance time with Wait and capture log lines with
 * World.Output.
 */
using System.Linq;
using ComputationalFacility;
using Example;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    public class ChargeTests
    {
        [Fact]
        public void OwnDamageFillsTheMeterShownOnTheHud()
        {
            using var host = World.Fresh();
            host.Enemy(20f, 0f, false);
            // The two indices pick attacker and target in host.Bodies; 600 damage gives half the
            // meter, so at level 1 the meter holds 1200.
            host.Hit(0, 2, 600f);
            Assert.Equal(.5f, host.Charge(), 3);
            Assert.Contains("COMPUTATIONAL FACILITY | 50% - Deal damage", GUI.lastFrame);
            host.Hit(0, 2, 600f);
            // A second 600 fills it, and the text switches from a percentage to READY with the
            // activation key.
            Assert.Contains("COMPUTATIONAL FACILITY | READY [T]", GUI.lastFrame.ToArray());
        }

        [Fact]
        public void MinionAndLevelScaleCountWhileAlliesRejectedHitsAndOverkillDoNot()
        {
            using var host = World.Fresh();
            host.Enemy(20f, 0f, false);
            host.Operator.level = 5f;
            // At level 5 the 216 damage dealt by body 1, the minion, is a tenth of the meter, so
            // the meter holds 2160, 1.8 times its level-1 size.
            host.Hit(1, 2, 216f);
            Assert.Equal(.1f, host.Charge(), 3);
            // Body 1 is on the operator's side, so damage to it adds nothing; neither does the
            // rejected 500 below.
            host.Hit(0, 1, 100f);
            host.Bodies[2].healthComponent.TakeDamage(new DamageInfo { damage = 500f, attacker = host.Operator.gameObject, rejected = true });
            Assert.Equal(.1f, host.Charge(), 3);
            host.Hit(0, 2, 5000f);
            // Only the target's remaining health counts: of 5000 damage the meter gains 2000 - 216
            // = 1784, which is 1784 / 2160, about .826, for a total of about .926.
            Assert.Equal(.1f + (2000f - 216f) / 2160f, host.Charge(), 3);
        }

        [Fact]
        public void KeyStartsTheCastConsumesTheMeterAndTheCastEnds()
        {
            using var host = World.Fresh();
            // With a 2-second duration, the checks at 1, 4.5 and 6.5 seconds fall in expansion, in
            // the drone phase and after the end.
            FacilitySettings.Duration.Value = 2f;
            var log = World.Output(host.Cast);
            Assert.Contains("Computational Facility activated: 1", log);
            // The cast spends the whole meter at once.
            Assert.Equal(0f, host.Charge());
            host.Wait(1f);
            Assert.Contains("COMPUTATIONAL FACILITY | EXPANDING", GUI.lastFrame);
            host.Wait(3.5f);
            Assert.Contains(GUI.lastFrame, l => l.EndsWith(" DRONES"));
            log = World.Output(() => host.Wait(2f));
            Assert.Contains("Computational Facility ended: cast=1", log);
            Assert.Contains("COMPUTATIONAL FACILITY | 0% - Deal damage", GUI.lastFrame);
        }

        [Fact]
        public void WithNoEligibleDroneTheMeterStaysFull()
        {
            using var host = World.Fresh();
            var all = DroneCatalog.allDroneDefs;
            // With only MegaDrone in the catalog no drone is eligible; the static catalog is
            // restored in finally so a failing assert cannot carry it into later tests.
            DroneCatalog.allDroneDefs = all.Where(d => d.name == "MegaDrone").ToArray();
            try
            {
                Assert.Contains("no eligible native drones", World.Output(host.Cast));
                // A refused cast keeps the full meter.
                Assert.Equal(1f, host.Charge());
            }
            finally { DroneCatalog.allDroneDefs = all; }
        }

        [Fact]
        public void AClientsRequestActivatesItsOwnBodyOnly()
        {
            using var host = World.Fresh();
            var remote = new NetworkClient();
            var user = new GameObject("Remote user").AddComponent<NetworkUser>();
            user.connectionToClient = remote.connection;
            user.master = host.Spawn(host.Game.OperatorMaster);
            // The remote user gets a second operator body, and both bodies fill their meters with
            // 1200 damage at level 1.
            var other = user.master.SpawnBody(new Vector3(5f, 0f, 5f), Quaternion.identity);
            host.Hit(0, host.Bodies.IndexOf(host.Enemy(20f, 0f, false)), 1200f);
            host.Hit(host.Bodies.IndexOf(other), host.Bodies.IndexOf(host.Enemy(-20f, 0f, false)), 1200f);
            // The remote connection does not own the host's body, so this request is ignored and
            // the host meter stays full; the Wait lets the message be handled.
            remote.Send(28220, new DomainMessage { Body = host.Operator.netId });
            host.Wait(.1f);
            Assert.Equal(1f, host.Charge());
            remote.Send(28220, new DomainMessage { Body = other.netId });
            host.Wait(.1f);
            // When it names its own body, the same request starts a cast and empties that body's
            // meter.
            Assert.Equal(0f, other.Charge());
        }

        [Fact]
        public void TheStateMessageCarriesEveryField()
        {
            // Each field gets a distinct value, so a field that is skipped or read out of order
            // shows up as a mismatch in the tuple comparison.
            var sent = new FacilityState
            {
                Cast = new DomainMessage
                {
                    Body = new NetworkInstanceId(7), Center = new Vector3(1, 2, 3), Radius = 4, Duration = 5, Freeze = 6, Expansion = 7,
                    AttackMultiplier = 8, MoveMultiplier = 9, CastId = 10, Age = 11, EnemyMove = 12, EnemyAttack = 13, TickInterval = 14,
                    Ended = true, DestroyProjectiles = true, Collapse = 15
                },
                Charge = 16, Height = 17, Speed = 18, Count = 19
            };
            var writer = new NetworkWriter();
            sent.Serialize(writer);
            var got = new NetworkMessage { reader = new NetworkReader(writer.ToArray()) }.ReadMessage<FacilityState>();
            var a = got.Cast;
            Assert.Equal((7u, new Vector3(1, 2, 3), 4f, 5f, 6f, 7f, 8f, 9f, 10u, 11f, 12f, 13f, 14f, true, true, 15f),
                (a.Body.Value, a.Center, a.Radius, a.Duration, a.Freeze, a.Expansion, a.AttackMultiplier, a.MoveMultiplier, a.CastId, a.Age, a.EnemyMove, a.EnemyAttack, a.TickInterval, a.Ended, a.DestroyProjectiles, a.Collapse));
            Assert.Equal((16f, 17f, 18f, 19), (got.Charge, got.Height, got.Speed, got.Count));
        }
    }
}
