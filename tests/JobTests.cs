/*
 * Checks the add-on end to end through what it visibly does: toolbar registration, console and
 * screen messages, the text each frame draws, and the LogisticsData save file. Each test adds
 * vessels, starts the add-on and completes contract parameters that name those vessels. It then
 * clicks the toolbar or the window's buttons and reads what Frame prints. A click queued with
 * GUILayout.Click makes that Button return true in the next frame, so tests mostly run one frame
 * to act and a second to read the result.
 */
using System.IO;
using System.Linq;
using RedFrontier.Logistics;
using ToolbarControl_NS;
using UnityEngine;
using Xunit;

namespace RedFrontier.Tests
{
    /// <summary>One short test a job of the add-on.</summary>
    public class JobTests : AddonTest
    {
        [Fact]
        public void StartRegistersTheButtonReadsTheSaveAndKeepsOneInstance()
        {
            // Expects RegisterRFLogistics, once started, to have registered the id
            // LogisticsTrackerMVP_NS under the name RF Logistics.
            Load<RegisterRFLogistics>();
            Assert.Equal("RF Logistics", ToolbarControl.RegisteredMods["LogisticsTrackerMVP_NS"]);

            Directory.CreateDirectory(Path.GetDirectoryName(SavePath()));
            // One VESSEL node in the ConfigNode text format is written before the add-on starts,
            // so the load message is expected to count 1.
            File.WriteAllText(SavePath(), "VESSEL\n{\n\tid = 6f1c0a4e-0000-0000-0000-000000000001\n\tname = Saved Probe\n" +
                "\tbody = Eve\n\tclassification = Satellite\n\tlastUpdate = 5\n}\n");
            var first = Start();
            Assert.Contains("[RF Logistics] Loaded 1 vessels", Output);

            var second = Start();
            // The == operator counts a destroyed object as null. So this expects the second
            // instance to be destroyed at Start, while Instance stays the first one, which still
            // handles the completion below.
            Assert.True(second == null);
            Assert.Same(first, RedFrontierDev.Instance);
            AddVessel("Relay");
            Complete("Relay");
            Assert.Contains("Successfully registered: Relay", Output);
        }

        [Fact]
        public void TheToolbarButtonOpensAndClosesTheWindow()
        {
            Start();
            ClickToolbar();
            // The first click opens the window. The second flips the button back, and the next
            // frame is expected to draw nothing.
            Assert.Contains("== RED FRONTIER LOGISTICS ==\nTracked Vessels: 0 Filter: [All]\nNo vessels tracked yet.", Frame());
            ClickToolbar();
            Assert.Equal("", Frame());
        }

        [Fact]
        public void ACompletedParameterRegistersItsVessel()
        {
            AddVessel("Ares Base", VesselType.Base, "Duna",
                MakePart(("LiquidFuel", 90, 180)), MakePart(("LiquidFuel", 30, 180), ("Ore", 5, 10))).Landed = true;
            Start();
            Complete("Ares Base", "Set up an outpost");

            Assert.Contains("[Screen] Logistics: Ares Base registered", Output);
            var saved = ConfigNode.Load(SavePath()).GetNodes("VESSEL").Single();
            Assert.Equal(new[] { "Ares Base", "Duna", "SurfaceBase", "Set up an outpost" },
                new[] { "name", "body", "classification", "deployedBy" }.Select(saved.GetValue));
            var fuel = saved.GetNodes("RESOURCE").Single(r => r.GetValue("name") == "LiquidFuel");
            Assert.Equal(("120", "360"), (fuel.GetValue("current"), fuel.GetValue("max")));
        }

        [Fact]
        public void TheWindowGroupsVesselsByBodyWithStatusAndResourceBars()
        {
            AddVessel("Relay", VesselType.Relay, "Eve", MakePart(("ElectricCharge", 150, 200), ("LiquidFuel", 90, 100)));
            AddVessel("Hopper", VesselType.Lander, "Duna", MakePart(("LiquidFuel", 10, 100), ("ElectricCharge", 1, 100)));
            AddVessel("Beacon", VesselType.Probe, "Duna");
            Start();
            Complete("Relay");
            Complete("Hopper");
            Complete("Beacon");
            ClickToolbar();

            // Expected: the bodies in upper case with Duna before Eve, and Beacon before Hopper
            // although it was completed after it. Beacon, which has no parts, shows No resources
            // tracked, and Hopper at 10 of 100 LiquidFuel is flagged LOW FUEL. The relay shows
            // only ElectricCharge at 75%, though it also holds LiquidFuel.
            Assert.Contains("Tracked Vessels: 3 Filter: [All]\n" +
                "═══ DUNA SYSTEM ═══\n🛰 Beacon ✓ OPERATIONAL\n  No resources tracked\n🚀 Hopper ⚠ LOW FUEL\n" +
                "  LF: <150 RGBA(0.20, 0.20, 0.20, 1.00)> <14.8 RGBA(0.80, 0.00, 0.00, 1.00)> 10 / 100  (10%)\n" +
                "═══ EVE SYSTEM ═══\n🛰 Relay ✓ OPERATIONAL\n" +
                "  EC: <150 RGBA(0.20, 0.20, 0.20, 1.00)> <111 RGBA(0.00, 0.80, 0.00, 1.00)> 150 / 200  (75%)\n" +
                "[Refresh Now] [Close]", Frame());
        }

        [Fact]
        public void TheFilterCyclesThroughAllThenEachBody()
        {
            AddVessel("Relay", VesselType.Relay, "Eve");
            AddVessel("Probe", VesselType.Probe, "Duna");
            Start();
            Complete("Relay");
            Complete("Probe");
            ClickToolbar();

            // Each click is handled in one frame and read in the next. The filter goes All, Duna,
            // Eve and back to All, and a body filter hides the other body's section.
            foreach (var (click, next) in new[] { ("All", "Duna"), ("Duna", "Eve"), ("Eve", "All") })
            {
                GUILayout.Click(click);
                Frame();
                string frame = Frame();
                Assert.Contains($"Filter: [{next}]", frame);
                Assert.Equal(next != "Eve", frame.Contains("DUNA SYSTEM"));
                Assert.Equal(next != "Duna", frame.Contains("EVE SYSTEM"));
            }
        }

        [Fact]
        public void AmountsRefreshEveryFiveSecondsWhileOpenAndOnRefreshNow()
        {
            var tank = MakePart(("ElectricCharge", 100, 200));
            AddVessel("Probe", VesselType.Probe, "Duna", tank);
            Start();
            Complete("Probe");
            ClickToolbar();

            tank.Resources[0].amount = 50;
            // The tank drops to 50 at once, but the 4 s frame still shows 100. After 1.5 s more,
            // 5.5 s in all, it shows 50: one refresh at the five-second mark.
            Assert.Contains(" 100 / 200 ", Frame(4f));
            Assert.Contains(" 50 / 200 ", Frame(1.5f));

            GUILayout.Click("Close");
            Frame();
            int before = Output.Length;
            // With the window closed, even a 10 s frame prints nothing and logs no refresh.
            Assert.Equal("", Frame(10f));
            Assert.DoesNotContain("Refreshed", Output.Substring(before));

            ClickToolbar();
            tank.Resources[0].amount = 20;
            GUILayout.Click("Refresh Now");
            Frame();
            // Refresh Now is expected to read the new amount without waiting five seconds.
            Assert.Contains(" 20 / 200 ", Frame());

            // At the Space Centre the vessel is unloaded: no parts, only their snapshots.
            var probe = FlightGlobals.Vessels.Single();
            // An unloaded vessel has no parts, so the expected 30 of 200, both in the window and
            // as the saved current value, can only come from the snapshot.
            probe.loaded = false;
            probe.Parts.Clear();
            probe.protoVessel = new ProtoVessel { protoPartSnapshots = { new ProtoPartSnapshot { resources =
                { new ProtoPartResourceSnapshot { resourceName = "ElectricCharge", amount = 30, maxAmount = 200 } } } } };
            GUILayout.Click("Refresh Now");
            Frame();
            Assert.Contains(" 30 / 200 ", Frame());
            Assert.Equal("30", ConfigNode.Load(SavePath()).GetNodes("VESSEL").Single().GetNodes("RESOURCE").Single().GetValue("current"));
        }

        [Fact]
        public void TheListIsSavedOnShutdownAndReadBackPerSave()
        {
            AddVessel("Probe");
            var addon = Start();
            Complete("Probe");
            // The file is deleted so that its return proves destroying the add-on writes it. A
            // later completion must print nothing, so the event handler is expected to be gone.
            File.Delete(SavePath());

            Object.Destroy(addon.gameObject);
            Assert.True(File.Exists(SavePath()));
            int before = Output.Length;
            Complete("Probe");
            Assert.Equal(before, Output.Length);

            Start();
            Assert.Contains("[RF Logistics] Loaded 1 vessels", Output);
            Object.Destroy(RedFrontierDev.Instance.gameObject);

            // A different save folder gives a different file name, and no such file exists yet.
            HighLogic.SaveFolder = "other";
            Start();
            Assert.Contains($"Save file: {SavePath("other")}\n[RF Logistics] No existing save file", Output);

            // Back to the main menu and into the first save again, in the same session.
            AddVessel("Rover");
            // Rover is completed while the other save is active. After switching back, one frame
            // is expected to reload the first save, so the window lists only Probe and each file
            // keeps just its own vessel.
            Complete("Rover");
            HighLogic.SaveFolder = "test";
            Frame();
            ClickToolbar();
            string frame = Frame();
            Assert.Contains("Tracked Vessels: 1 ", frame);
            Assert.Contains("Probe", frame);
            Assert.Equal(new[] { "Rover" }, ConfigNode.Load(SavePath("other")).GetNodes("VESSEL").Select(v => v.GetValue("name")));
            Assert.Equal(new[] { "Probe" }, ConfigNode.Load(SavePath()).GetNodes("VESSEL").Select(v => v.GetValue("name")));
        }
    }
}
