/*
 * Tests the addon's rules for registering a vessel when a contract parameter completes, for
 * classifying it, and for drawing its status in the toolbar window. Each test follows the same
 * order: add vessels through the base fixture, call Start, then Fire a parameter or Complete a
 * vessel name, and finally check the log Output, the save file at SavePath, or the Frame drawn
 * after ClickToolbar. Reflection is used twice: once to build a parameter type at run time, and
 * once to reach a private name-shortening method.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Contracts;
using RedFrontier.Logistics;
using Xunit;

namespace RedFrontier.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests : AddonTest
    {
        /// <summary>
        /// A parameter that has a define property but no "Vessel" in its type name; the "type
        /// without Vessel" case expects it to register nothing.
        /// </summary>
        public class DefineParameter : ContractParameter
        {
            public string define { get; set; }
        }

        /// <summary>A parameter type holding the name only in a field named as a compiler's backing field.</summary>
        private static ContractParameter BackingFieldParameter(string vesselName)
        {
            // Builds a type at run time that has no define property, so the vessel name can only
            // be read from the private field below.
            var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Contracts.Emitted"),
                AssemblyBuilderAccess.Run).DefineDynamicModule("Contracts.Emitted");
            var type = module.DefineType("VesselBackingParameter", TypeAttributes.Public, typeof(ContractParameter));
            type.DefineField("<define>k__BackingField", typeof(string), FieldAttributes.Private);
            // The field is private, so it is filled by reflection after the instance is created,
            // not through an initializer.
            var parameter = (ContractParameter)Activator.CreateInstance(type.CreateType());
            parameter.GetType().GetField("<define>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(parameter, vesselName);
            return parameter;
        }

        /// <summary>
        /// All four ways of carrying the vessel name must end in the same registration message.
        /// </summary>
        [Theory]
        [InlineData("define property")]
        [InlineData("backing field")]
        [InlineData("trackedVessel")]
        [InlineData("child of a group that lists itself")]
        public void TheVesselNameIsFound(string source)
        {
            var vessel = AddVessel("Probe");
            Start();
            switch (source)
            {
                case "define property":
                    Fire(new VesselDefineParameter { define = "Probe" });
                    break;
                case "backing field":
                    Fire(BackingFieldParameter("Probe"));
                    break;
                case "trackedVessel":
                    Fire(new VesselTrackingParameter { trackedVessel = vessel });
                    break;
                default:
                    var group = new GroupParameter();
                    // The group holds itself as a child, so the search must get past this cycle to
                    // reach the next child, which carries the name.
                    group.AddParameter(group);
                    group.AddParameter(new VesselDefineParameter { define = "Probe" });
                    Fire(group);
                    break;
            }
            Assert.Contains("Successfully registered: Probe (Satellite) at Duna", Output);
        }

        /// <summary>
        /// Every case must leave no save file behind, so it checks both the log line, where one is
        /// expected, and that nothing was written.
        /// </summary>
        [Theory]
        [InlineData("empty define")]
        [InlineData("type without Vessel")]
        [InlineData("not complete")]
        [InlineData("no such vessel")]
        [InlineData("already tracked")]
        public void NothingIsRegistered(string reason)
        {
            AddVessel("Probe");
            Start();
            switch (reason)
            {
                case "empty define":
                    Fire(new VesselDefineParameter { define = "" });
                    break;
                case "type without Vessel":
                    Fire(new DefineParameter { define = "Probe" });
                    break;
                case "not complete":
                    Fire(new VesselDefineParameter { define = "Probe" }, state: ParameterState.Failed);
                    break;
                case "no such vessel":
                    Complete("Nowhere");
                    Assert.Contains("Could not find vessel: Nowhere", Output);
                    break;
                default:
                    // The first completion writes the save file. Deleting it shows that the second
                    // completion only logs "Already tracking" and does not write the file again.
                    Complete("Probe");
                    File.Delete(SavePath());
                    Complete("Probe");
                    Assert.Contains("Already tracking: Probe", Output);
                    break;
            }
            Assert.False(File.Exists(SavePath()));
        }

        /// <summary>
        /// Rows are checked in priority order. Harvester, converter and wheel together give
        /// ISRURover even on a Ship. Harvester and wheel without a converter give Rover even on a
        /// Probe. Rows with no modules fall back to the vessel type and the landed flag, for
        /// example a landed Station gives SurfaceBase and Debris gives Unknown.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, VesselType.Ship, false, "ISRURover")]
        [InlineData(true, false, true, VesselType.Probe, false, "Rover")]
        [InlineData(false, false, false, VesselType.Relay, false, "Satellite")]
        [InlineData(false, false, false, VesselType.Lander, true, "Lander")]
        [InlineData(false, false, false, VesselType.Ship, false, "CrewVehicle")]
        [InlineData(false, false, false, VesselType.Station, true, "SurfaceBase")]
        [InlineData(false, false, false, VesselType.Base, false, "OrbitalStation")]
        [InlineData(false, false, false, VesselType.Debris, false, "Unknown")]
        public void VesselsAreClassifiedInOrder(bool harvester, bool converter, bool wheel, VesselType type, bool landed,
            string expected)
        {
            var part = new Part();
            if (harvester) part.Modules.Add(new ModuleResourceHarvester());
            if (converter) part.Modules.Add(new ModuleResourceConverter());
            if (wheel) part.Modules.Add(new ModuleWheelBase());
            // An empty first part means the modules are found on a part other than the first.
            AddVessel("Craft", type, "Duna", new Part(), part).Landed = landed;
            Start();
            Complete("Craft");
            Assert.Contains($"Successfully registered: Craft ({expected})", Output);
        }

        /// <summary>
        /// Each resource has a capacity of 100. Holding 19 is low for fuel or power, while 20
        /// electric charge is operational. The null row has no low resource and expects LOST
        /// instead.
        /// </summary>
        [Theory]
        [InlineData("LiquidFuel", 19, "⚠ LOW FUEL")]
        [InlineData("Oxidizer", 19, "⚠ LOW FUEL")]
        [InlineData("ElectricCharge", 19, "⚠ LOW POWER")]
        [InlineData("ElectricCharge", 20, "✓ OPERATIONAL")]
        [InlineData(null, 0, "⚠ LOST")]
        public void TheStatusComesFromAnyLowFuelOrPower(string resource, double amount, string expected)
        {
            // A null resource falls back to Ore, so the part still exists but holds nothing that
            // counts as fuel or power.
            var vessel = AddVessel("Probe", VesselType.Probe, "Duna", MakePart((resource ?? "Ore", amount, 100)));
            Start();
            Complete("Probe");
            // Removing the vessel after registration leaves it tracked but no longer present among
            // the flight vessels.
            if (resource == null) FlightGlobals.Vessels.Remove(vessel);
            ClickToolbar();
            Assert.Contains($"🛰 Probe {expected}\n", Frame());
        }

        /// <summary>
        /// The capacity is 200. 133 is 66.5%, shown as 67%, and is green. 132 is exactly 66% and
        /// turns yellow, and 66 is exactly 33% and turns red, so each bound must be passed
        /// strictly. At 0 no coloured segment is drawn.
        /// </summary>
        [Theory]
        [InlineData(133, "<98.42 RGBA(0.00, 0.80, 0.00, 1.00)> 133 / 200  (67%)")]
        [InlineData(132, "<97.68 RGBA(0.80, 0.80, 0.00, 1.00)> 132 / 200  (66%)")]
        [InlineData(66, "<48.84 RGBA(0.80, 0.00, 0.00, 1.00)> 66 / 200  (33%)")]
        [InlineData(0, "0 / 200  (0%)")]
        public void BarsAreColouredByStrictBounds(double amount, string expected)
        {
            AddVessel("Probe", VesselType.Probe, "Duna", MakePart(("ElectricCharge", amount, 200)));
            Start();
            Complete("Probe");
            ClickToolbar();
            // Every bar starts with a 150-wide dark background, and the coloured segment follows
            // it.
            Assert.Contains("  EC: <150 RGBA(0.20, 0.20, 0.20, 1.00)> " + expected, Frame());
        }

        [Fact]
        public void ResourcesAreShownByShortNameAndOnlyWhenRelevant()
        {
            var miner = new Part();
            miner.Modules.Add(new ModuleResourceHarvester());
            miner.Modules.Add(new ModuleResourceConverter());
            AddVessel("Miner", VesselType.Rover, "Duna", miner,
                MakePart(("LiquidFuel", 1, 2), ("Oxidizer", 1, 2), ("ElectricCharge", 1, 2), ("Ore", 1, 2)));
            var rover = MakePart(("MonoPropellant", 1, 2));
            rover.Modules.Add(new ModuleWheelBase());
            AddVessel("Rover", VesselType.Rover, "Eve", rover);
            // This vessel holds full LiquidFuel, yet the expected frame says "No resources
            // tracked".
            AddVessel("Relay", VesselType.Relay, "Eve", MakePart(("LiquidFuel", 100, 100)));
            Start();
            Complete("Miner");
            Complete("Rover");
            Complete("Relay");
            ClickToolbar();
            string frame = Frame();
            foreach (string shortName in new[] { "LF", "Ox", "EC", "Ore", "Mono" })
            {
                Assert.Contains($"\n  {shortName}: <150", frame);
            }
            Assert.Contains("🛰 Relay ✓ OPERATIONAL\n  No resources tracked\n", frame);

            // The private short-name method is called on the singleton so that names with no shown
            // bar can be checked: ArgonGas becomes Argon, XenonGas becomes XenonG, and Ab stays as
            // it is.
            var shortNameOf = typeof(RedFrontierDev).GetMethod("GetResourceShortName",
                BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(new object[] { "Argon", "XenonG", "Ab" }, new[] { "ArgonGas", "XenonGas", "Ab" }
                .Select(name => shortNameOf.Invoke(RedFrontierDev.Instance, new object[] { name })));
        }

        [Fact]
        public void ABadValueInTheSaveKeepsTheEntriesReadBeforeIt()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath()));
            // The doubled braces survive string.Format as single braces, which form the VESSEL
            // block.
            string entry = "VESSEL\n{{\n\tid = {0}\n\tname = {1}\n\tbody = Duna\n\tclassification = {2}\n\tlastUpdate = 1\n}}\n";
            // The second entry's classification is not a known one, so reading it fails after the
            // first entry has already been read.
            File.WriteAllText(SavePath(), string.Format(entry, Guid.NewGuid(), "Good", "Lander") +
                string.Format(entry, Guid.NewGuid(), "Bad", "Submarine"));
            Start();
            Assert.Contains("Failed to load: ", Output);
            // The log must report the failure and still count the one vessel read before it.
            Assert.Contains("Initialized. Tracking 1 vessels", Output);
        }
    }
}
