/*
 * Gives each xUnit test a fresh game to run the add-on in. The constructor points the game folder
 * at a new temp directory, picks the save "test", empties FlightGlobals.Vessels and captures the
 * console, and Dispose undoes all of it. Tests build vessels with AddVessel and MakePart, load the
 * add-on with Load or Start, fire contract events with Fire or Complete, and step it with Frame.
 * They then check Output or the save file at SavePath. Load keeps each GameObject so that Frame
 * can send it Update and OnGUI and Dispose can destroy it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Contracts;
using RedFrontier.Logistics;
using ToolbarControl_NS;
using UnityEngine;
using Xunit;

// The add-on keeps static state (its instance, the event's handlers), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RedFrontier.Tests
{
    // Contract parameters, game side.
    public class VesselDefineParameter : ContractParameter
    {
        private string vesselName;

        public string define { get => vesselName; set => vesselName = value; }
    }

    public class VesselTrackingParameter : ContractParameter
    {
        public Vessel trackedVessel;
    }

    public class GroupParameter : ContractParameter { }

    public class ModuleWheelBase : PartModule { }

    /// <summary>
    /// Plays the game's part for one test: its own game folder, the console captured, and the
    /// add-on's GameObjects destroyed at the end.
    /// </summary>
    public abstract class AddonTest : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, removed by Dispose with everything under it.
        /// </summary>
        protected readonly string GameFolder = Path.Combine(Path.GetTempPath(), "rf-test-" + Guid.NewGuid());
        private readonly StringWriter console = new StringWriter();
        private readonly TextWriter originalConsole = Console.Out;
        private readonly List<GameObject> gameObjects = new List<GameObject>();

        protected AddonTest()
        {
            KSPUtil.ApplicationRootPath = GameFolder;
            HighLogic.SaveFolder = "test";
            // The vessel list is static, so any vessels left by an earlier test are dropped first.
            FlightGlobals.Vessels.Clear();
            Console.SetOut(console);
        }

        public void Dispose()
        {
            // The GameObjects are destroyed while the console is still captured, so anything
            // written during teardown still lands in Output.
            gameObjects.ForEach(UnityEngine.Object.Destroy);
            FlightGlobals.Vessels.Clear();
            Console.SetOut(originalConsole);
            if (Directory.Exists(GameFolder)) Directory.Delete(GameFolder, true);
        }

        protected string Output => console.ToString();

        protected string SavePath(string save = "test") =>
            Path.Combine(GameFolder, "GameData", "RedFrontier", $"LogisticsData_{save}.cfg");

        /// <summary>Loads an add-on class on a new GameObject, as the game does at its scene.</summary>
        protected T Load<T>() where T : MonoBehaviour
        {
            var gameObject = new GameObject();
            gameObjects.Add(gameObject);
            var addon = gameObject.AddComponent<T>();
            gameObject.SendMessage("Start");
            return addon;
        }

        protected RedFrontierDev Start() => Load<RedFrontierDev>();

        protected static void ClickToolbar() =>
            RedFrontierDev.Instance.gameObject.GetComponent<ToolbarControl>().Click();

        /// <summary>One frame: Update, then OnGUI; returns what it printed.</summary>
        protected string Frame(float deltaTime = 0.02f)
        {
            // Marks how much has been captured so far, so only the text this frame adds is
            // returned. Unlike the example host's Frame, this one does not move
            // Planetarium.UniversalTime.
            int start = console.GetStringBuilder().Length;
            Time.deltaTime = deltaTime;
            foreach (var gameObject in gameObjects) gameObject.SendMessage("Update");
            foreach (var gameObject in gameObjects) gameObject.SendMessage("OnGUI");
            return console.ToString().Substring(start);
        }

        protected static void Fire(ContractParameter parameter, string contractTitle = "Contract",
            ParameterState state = ParameterState.Complete)
        {
            // The state is set before firing so that handlers see it, and each call fires with a
            // new Contract of the given title.
            parameter.State = state;
            GameEvents.Contract.onParameterChange.Fire(new Contract { Title = contractTitle }, parameter);
        }

        protected static void Complete(string vesselName, string contractTitle = "Contract") =>
            Fire(new VesselDefineParameter { define = vesselName }, contractTitle);

        protected static Vessel AddVessel(string name, VesselType type = VesselType.Probe, string body = "Duna",
            params Part[] parts)
        {
            // Each vessel gets its own CelestialBody object, so two vessels share a body only by
            // its name.
            var vessel = new Vessel
            {
                id = Guid.NewGuid(),
                vesselName = name,
                vesselType = type,
                mainBody = new CelestialBody { bodyName = body },
                Parts = parts.ToList(),
                loaded = true
            };
            FlightGlobals.Vessels.Add(vessel);
            return vessel;
        }

        protected static Part MakePart(params (string name, double amount, double max)[] resources)
        {
            var part = new Part();
            foreach (var (name, amount, max) in resources)
            {
                part.Resources.Add(new PartResource { resourceName = name, amount = amount, maxAmount = max });
            }
            return part;
        }
    }
}
