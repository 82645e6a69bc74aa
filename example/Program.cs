// The add-on's start: this console program does the game's part with the stand-ins in stubs/.
// It sets up a save, puts vessels in the world, loads the add-on's [KSPAddon] classes scene by
// scene, fires contract events, clicks and draws frames, and quits.
// Usage: mono Example.exe [game folder] [save name]
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Contracts;
using RedFrontier.Logistics;
using ToolbarControl_NS;
using UnityEngine;

namespace RedFrontier.Example
{
    // The contracts' parameters, game side: one names its vessel in a `define` property, a group
    // holds children, and a child holds its vessel in a trackedVessel field.
    public class VesselSystemsParameter : ContractParameter
    {
        public string define { get; set; }
    }

    public class ReachOrbitGroup : ContractParameter { }

    public class VesselTrackingParameter : ContractParameter
    {
        public Vessel trackedVessel;
    }

    // A part module of the game's wheels.
    public class ModuleWheelBase : PartModule { }

    public static class Program
    {
        /// <summary>
        /// Every GameObject that LoadScene creates, in load order. Frame sends Update and OnGUI to
        /// each of them, and Main destroys them all at the end.
        /// </summary>
        private static readonly List<GameObject> loadedAddons = new List<GameObject>();

        public static void Main(string[] args)
        {
            // UTF-8 without a byte-order mark, so the window's non-ASCII text reaches the console
            // as plain UTF-8 with no mark printed first.
            Console.OutputEncoding = new UTF8Encoding(false);
            // With no arguments, the game folder is RedFrontierGame under the temp directory and
            // the save is named default. The first argument sets the folder and the second the
            // save.
            KSPUtil.ApplicationRootPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "RedFrontierGame");
            HighLogic.SaveFolder = args.Length > 1 ? args[1] : "default";
            // The clock starts at 1000, and only Frame moves it, by each deltaTime: 1000.02 after
            // the toolbar frame, 1000.08 after the three filter frames and 1006.08 after the 6 s
            // of frames.
            Planetarium.UniversalTime = 1000;

            var duna = new CelestialBody { bodyName = "Duna" };
            var ike = new CelestialBody { bodyName = "Ike" };
            // Only the relay is not landed. Duna holds three vessels and Ike two, matching the
            // filter's body buttons.
            var relay = MakeVessel(1, "Duna Relay", duna, VesselType.Relay, false,
                MakePart(null, ("ElectricCharge", 150, 200)));
            var dunaBase = MakeVessel(2, "Ares Base", duna, VesselType.Base, true,
                MakePart(null, ("LiquidFuel", 900, 1800), ("Oxidizer", 1100, 2200)),
                MakePart(null, ("LiquidFuel", 300, 360), ("ElectricCharge", 40, 1000)));
            var buggy = MakeVessel(3, "Dune Buggy", duna, VesselType.Rover, true,
                MakePart(new ModuleWheelBase(), ("ElectricCharge", 80, 100), ("MonoPropellant", 10, 30)));
            var miner = MakeVessel(4, "Ike Miner", ike, VesselType.Rover, true,
                MakePart(new ModuleResourceHarvester(), ("Ore", 250, 1500)),
                MakePart(new ModuleResourceConverter(), ("LiquidFuel", 200, 400), ("Oxidizer", 240, 440)),
                MakePart(new ModuleWheelBase(), ("ElectricCharge", 500, 600)));
            var lander = MakeVessel(5, "Ike Hopper", ike, VesselType.Lander, true,
                MakePart(null, ("LiquidFuel", 30, 360), ("Oxidizer", 300, 440), ("MonoPropellant", 20, 50)));
            FlightGlobals.Vessels.AddRange(new[] { relay, dunaBase, buggy, miner, lander });

            LoadScene(KSPAddon.Startup.MainMenu);
            LoadScene(KSPAddon.Startup.SpaceCentre);

            Console.WriteLine("--- Contracts ---");
            var relayContract = new Contract { Title = "Build a relay network at Duna" };
            var surfaceContract = new Contract { Title = "Set up a surface outpost" };
            // Complete marks each parameter done before firing it. The surface contract gets two
            // events, one for each vessel.
            Complete(relayContract, new VesselSystemsParameter { Title = "Deploy the relay", define = "Duna Relay" });
            Complete(surfaceContract, new VesselSystemsParameter { Title = "Land the base", define = "Ares Base" });
            Complete(surfaceContract, new VesselSystemsParameter { Title = "Land the rover", define = "Dune Buggy" });
            // Only the group is fired. Its two children keep the default state, Incomplete, the
            // first member of ParameterState.
            var group = new ReachOrbitGroup { Title = "Reach Ike" };
            group.AddParameter(new VesselTrackingParameter { Title = "Land the miner", trackedVessel = miner });
            group.AddParameter(new VesselTrackingParameter { Title = "Land the hopper", trackedVessel = lander });
            Complete(new Contract { Title = "Mine Ike" }, group);
            GameEvents.Contract.onParameterChange.Fire(surfaceContract,
                new VesselSystemsParameter { Title = "Not done yet", define = "Ike Miner", State = ParameterState.Incomplete });

            Console.WriteLine("--- Toolbar button clicked ---");
            // The first click turns the button on and calls its onTrue action. The ToolbarControl
            // sits on the same GameObject as the add-on instance.
            RedFrontierDev.Instance.gameObject.GetComponent<ToolbarControl>().Click();
            Frame(0.02f);

            // Each label is queued before its frame, and that frame's Button with the same label
            // returns true once.
            foreach (string filter in new[] { "All", "Duna", "Ike" })
            {
                Console.WriteLine($"--- Filter button [{filter}] clicked ---");
                GUILayout.Click(filter);
                Frame(0.02f);
            }

            Console.WriteLine("--- Ares Base drains a tank; 6 s of frames pass ---");
            // Parts[0].Resources[0] is the first part's LiquidFuel, 900 of 1800, now set to 0.
            dunaBase.Parts[0].Resources[0].amount = 0;
            for (int i = 0; i < 3; i++) Frame(2f);

            Console.WriteLine("--- Duna Relay is gone; Refresh Now clicked ---");
            // The relay leaves FlightGlobals.Vessels before the click, so the refresh frame runs
            // without it.
            FlightGlobals.Vessels.Remove(relay);
            GUILayout.Click("Refresh Now");
            Frame(0.02f);

            Console.WriteLine("--- Close clicked ---");
            GUILayout.Click("Close");
            // Close's Button returns true in the first frame. The second frame shows what is drawn
            // once it has been handled.
            Frame(0.02f);
            Frame(0.02f);

            Console.WriteLine("--- Quitting ---");
            // Destroying each GameObject destroys its components, and each of them gets OnDestroy
            // at once.
            foreach (var gameObject in loadedAddons) UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>Creates each add-on class whose [KSPAddon] names the scene, as the game does.</summary>
        private static void LoadScene(KSPAddon.Startup scene)
        {
            Console.WriteLine($"--- Scene: {scene} ---");
            // Scans every type in the assembly that holds RedFrontierDev for a KSPAddon attribute
            // whose startup is this scene. The once flag is not read here.
            foreach (var type in typeof(RedFrontierDev).Assembly.GetTypes())
            {
                var addon = type.GetCustomAttribute<KSPAddon>();
                if (addon == null || addon.startup != scene) continue;
                // One GameObject per add-on class: AddComponent calls Awake, and then Start is
                // sent right away.
                var gameObject = new GameObject();
                gameObject.AddComponent(type);
                gameObject.SendMessage("Start");
                loadedAddons.Add(gameObject);
            }
        }

        private static void Complete(Contract contract, ContractParameter parameter)
        {
            // The state is set before Fire, so every handler sees it as Complete.
            parameter.State = ParameterState.Complete;
            GameEvents.Contract.onParameterChange.Fire(contract, parameter);
        }

        private static void Frame(float deltaTime)
        {
            // deltaTime and the clock are set before any Update, and every loaded object gets
            // Update before any gets OnGUI.
            Time.deltaTime = deltaTime;
            Planetarium.UniversalTime += deltaTime;
            Console.WriteLine($"-- frame, UT {Planetarium.UniversalTime:F2} --");
            foreach (var gameObject in loadedAddons) gameObject.SendMessage("Update");
            foreach (var gameObject in loadedAddons) gameObject.SendMessage("OnGUI");
        }

        private static Vessel MakeVessel(int number, string name, CelestialBody body, VesselType type, bool landed,
            params Part[] parts)
        {
            // Guid(int, short, short, byte[8]) puts number in the first field and zeros elsewhere,
            // so vessel 1 is 00000001-0000-0000-0000-000000000000. loaded is true, so the
            // resources live in Parts and protoVessel stays null.
            return new Vessel
            {
                id = new Guid(number, 0, 0, new byte[8]),
                vesselName = name,
                mainBody = body,
                vesselType = type,
                Landed = landed,
                Parts = new List<Part>(parts),
                loaded = true
            };
        }

        private static Part MakePart(PartModule module, params (string name, double amount, double max)[] resources)
        {
            var part = new Part();
            // A null module leaves the part with no module. Each tuple becomes one PartResource,
            // in the order given.
            if (module != null) part.Modules.Add(module);
            foreach (var resource in resources)
            {
                part.Resources.Add(new PartResource
                {
                    resourceName = resource.name,
                    amount = resource.amount,
                    maxAmount = resource.max
                });
            }
            return part;
        }
    }
}
