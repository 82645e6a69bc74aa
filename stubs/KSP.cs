// Stand-in for Kerbal Space Program's own API (Assembly-CSharp), not the game: the members the
// add-on calls, and what a host needs to drive it. Only ConfigNode does real work, since the
// add-on's save file goes through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Contracts;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre, Flight, TrackingStation }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class HighLogic
{
    public static string SaveFolder;
}

public static class KSPUtil
{
    public static string ApplicationRootPath;
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);

    public void Fire(T1 data0, T2 data1)
    {
        foreach (var handler in handlers.ToList()) handler(data0, data1);
    }
}

public static class GameEvents
{
    public static class Contract
    {
        public static readonly EventData<Contracts.Contract, ContractParameter> onParameterChange =
            new EventData<Contracts.Contract, ContractParameter>();
    }
}

namespace Contracts
{
    public enum ParameterState { Incomplete, Complete, Failed }

    public class Contract
    {
        public string Title { get; set; }
    }

    public class ContractParameter
    {
        protected List<ContractParameter> parameters = new List<ContractParameter>();

        public string Title { get; set; }
        public ParameterState State { get; set; }

        public ContractParameter AddParameter(ContractParameter parameter)
        {
            parameters.Add(parameter);
            return parameter;
        }
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, TRACKSTATION = 8 }
    }
}

public static class FlightGlobals
{
    public static List<Vessel> Vessels = new List<Vessel>();
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }

public class CelestialBody
{
    public string bodyName;
}

public class Vessel
{
    public Guid id;
    public string vesselName;
    public CelestialBody mainBody;
    public List<Part> Parts = new List<Part>();
    public VesselType vesselType;
    public bool Landed;
    public bool Splashed;
    public bool loaded;
    public ProtoVessel protoVessel;

    public List<T> FindPartModulesImplementing<T>() where T : class =>
        Parts.SelectMany(p => p.Modules.OfType<T>()).ToList();
}

public class Part
{
    public List<PartModule> Modules = new List<PartModule>();
    public List<PartResource> Resources = new List<PartResource>();
}

public class PartModule { }
public class ModuleResourceHarvester : PartModule { }
public class ModuleResourceConverter : PartModule { }

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
}

/// <summary>The saved state of an unloaded vessel, whose Parts list is empty.</summary>
public class ProtoVessel
{
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
}

public class ProtoPartSnapshot
{
    public List<ProtoPartResourceSnapshot> resources = new List<ProtoPartResourceSnapshot>();
}

public class ProtoPartResourceSnapshot
{
    public string resourceName;
    public double amount;
    public double maxAmount;
}

public static class Planetarium
{
    /// <summary>The game's clock, set by the host.</summary>
    public static double UniversalTime;

    /// <summary>
    /// Returns the field the host sets, so time moves only when the host adds to it, not with play
    /// as in the game.
    /// </summary>
    public static double GetUniversalTime() => UniversalTime;
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    /// <summary>
    /// Prints the message with a [Screen] prefix and ignores duration and style; the game shows it
    /// on screen instead.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style) =>
        Console.WriteLine($"[Screen] {message}");
}

/// <summary>
/// A node of the game's text format: "name = value" lines, and each child node as its name on one
/// line, then "{", its contents indented by a tab, then "}".
/// </summary>
public class ConfigNode
{
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "")
    {
        this.name = name;
    }

    public ConfigNode AddNode(string nodeName)
    {
        var node = new ConfigNode(nodeName);
        nodes.Add(node);
        return node;
    }

    public void AddValue(string valueName, string value) => values.Add(new KeyValuePair<string, string>(valueName, value));

    /// <summary>The first value of that name, or null.</summary>
    public string GetValue(string valueName) => values.FirstOrDefault(v => v.Key == valueName).Value;

    public ConfigNode[] GetNodes(string nodeName) => nodes.Where(n => n.name == nodeName).ToArray();

    public bool Save(string path)
    {
        var text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(path, text.ToString());
        return true;
    }

    private void Write(StringBuilder text, string indent)
    {
        foreach (var value in values) text.Append($"{indent}{value.Key} = {value.Value}\n");
        foreach (var node in nodes)
        {
            text.Append($"{indent}{node.name}\n{indent}{{\n");
            node.Write(text, indent + "\t");
            text.Append($"{indent}}}\n");
        }
    }

    /// <summary>A node holding the file's top-level values and nodes, or null when its braces do not match.</summary>
    public static ConfigNode Load(string path)
    {
        var open = new Stack<ConfigNode>();
        open.Push(new ConfigNode("root"));
        string lastName = "";
        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
            int equals = line.IndexOf('=');
            if (line == "{")
            {
                open.Push(open.Peek().AddNode(lastName));
            }
            else if (line == "}")
            {
                open.Pop();
                if (open.Count == 0) return null;
            }
            else if (equals >= 0)
            {
                open.Peek().AddValue(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
            else if (line.Length > 0)
            {
                lastName = line;
            }
        }
        return open.Count == 1 ? open.Peek() : null;
    }
}
