/*
 * Test helpers that build a Host after removing any saved config, read the Operator's and bodies'
 * charge, fill the meter and press T, and find leased drone bodies and named root objects. They
 * also capture what an action writes to the console. The assembly attribute runs tests one at a
 * time, because these helpers share a config file on disk, swap the process-wide Console.Out and
 * search global object lists.
 */
using System;
using System.IO;
using System.Linq;
using ComputationalFacility;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the example's host on default settings and drives it as its commands do.</summary>
    static class World
    {
        internal const string ConfigPath = "BepInEx/config/obdeza.computationalfacility.cfg";

        internal static Host Fresh()
        {
            // Removing the file first means no config left by an earlier test exists when the Host
            // is built.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            return new Host();
        }

        internal static OperatorDomain Domain(this Host host) => host.Operator.GetComponent<OperatorDomain>();

        internal static float Charge(this Host host) => host.Operator.Charge();

        internal static float Charge(this CharacterBody body) => body.master.GetComponent<FacilityCharge>().Fraction;

        /// <summary>Fills the Operator's meter on a new enemy and presses T.</summary>
        internal static void Cast(this Host host)
        {
            var enemy = host.Enemy(30f, -20f, false);
            // The enemy's index in Bodies is looked up after spawning, and body 0 deals it 1300
            // before the key press.
            host.Hit(0, host.Bodies.IndexOf(enemy), 1300f);
            host.Key(KeyCode.T);
        }

        /// <summary>
        /// Scans every live CharacterBody in the scene, not just this host's, and keeps those
        /// carrying a lease component.
        /// </summary>
        internal static CharacterBody[] Leased(this Host host) =>
            CharacterBody.readOnlyInstancesList.Where(b => b.GetComponent<FacilityDroneBodyLease>()).ToArray();

        /// <summary>
        /// Only parentless transforms match, so a nested object with the same name is ignored; null
        /// is returned when none matches.
        /// </summary>
        internal static GameObject Root(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => !t.parent && t.name == name).Select(t => t.gameObject).FirstOrDefault();

        internal static string Output(Action action)
        {
            var old = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            // The finally restores the old writer even if the action throws, and then the
            // exception propagates and the captured text is not returned.
            try { action(); }
            finally { Console.SetOut(old); }
            return text.ToString();
        }
    }
}
