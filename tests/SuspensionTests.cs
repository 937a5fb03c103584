/*
 * Xunit checks of suspension during a cast. Grounded enemies inside the domain are lifted, a boss
 * less than others, while distant and flying enemies stay put. The owner falls under reduced
 * gravity, a height ceiling pulls risers back down, and a roof above an enemy stops its rise.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SuspensionTests
    {
        [Fact]
        public void EnemiesInsideTheActiveDomainRiseAndTheOwnerFloats()
        {
            using var host = World.Fresh();
            var enemy = host.Enemy(20f, 0f, false);
            var boss = host.Enemy(-15f, 10f, true);
            var far = host.Enemy(90f, 0f, false);
            var flying = host.Enemy(0f, 20f, false);
            flying.isFlying = true;
            host.Cast();
            host.Wait(2f);
            Assert.Equal(0f, enemy.footPosition.y);
            host.Wait(8f);
            // Ten seconds in, a normal enemy floats at 5 and the boss at half that height.
            Assert.Equal(5f, enemy.footPosition.y, .3f);
            Assert.Equal(2.5f, boss.footPosition.y, .3f);
            Assert.Equal(0f, far.footPosition.y);
            Assert.Equal(0f, flying.footPosition.y);
            Assert.Contains("LOW GRAVITY: floaty jumps, free movement", GUI.lastFrame.ToArray());
            var motor = host.Operator.GetComponent<CharacterMotor>();
            host.Operator.transform.position = new Vector3(0f, 8f, 0f);
            // Moved into the air, the operator is stepped once to take a baseline velocity; the
            // change over the next step shows gravity scaled by .65.
            host.Wait(Time.fixedDeltaTime);
            var before = motor.velocity.y;
            host.Wait(Time.fixedDeltaTime);
            Assert.Equal(Physics.gravity.y * .65f * Time.fixedDeltaTime, motor.velocity.y - before, 4);
        }

        [Fact]
        public void TheCeilingPullsDownAndARoofStopsTheRise()
        {
            using var host = World.Fresh();
            var high = host.Enemy(20f, 0f, false);
            var covered = host.Enemy(-20f, 0f, false);
            var roof = new GameObject("Roof") { layer = LayerIndex.world.intVal };
            roof.transform.position = new Vector3(-20f, 3f, 0f);
            // A box on the world layer, 3 above the covered enemy, which the physics queries then
            // find.
            roof.AddComponent<BoxCollider>().size = new Vector3(4f, .5f, 4f);
            host.Cast();
            host.Wait(5f);
            high.transform.position = new Vector3(20f, 50f, 0f);
            host.Wait(.5f);
            Assert.Equal(-.75f, high.GetComponent<CharacterMotor>().velocity.y, 3);
            Assert.Equal(0f, covered.footPosition.y);
        }
    }
}
