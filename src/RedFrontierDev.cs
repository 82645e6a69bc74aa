/*
 * Tracks vessels named by completed contract parameters and shows their resource levels in a
 * window that a toolbar button opens, grouped by celestial body. A contract parameter event
 * reaches CheckParameterForVessel, which searches the parameter and its children by reflection for
 * a vessel name. RegisterVesselFromParameter then classifies the matching vessel, totals its
 * resources and stores it in trackedVessels, keyed by vessel id. That dictionary is the shared
 * state: RefreshAll rewrites each entry's resource totals while the window is open, the drawing
 * methods read it on every GUI pass, and LoadTracking and SaveTracking move it to and from a
 * config file per save. A second addon registers the same MODID and MODNAME with ToolbarController
 * from the main menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Contracts;
using KSP.UI.Screens;
using ToolbarControl_NS;

namespace RedFrontier.Logistics
{
    /// <summary>
    /// Auto-tracks deployed equipment and displays resource status
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, true)]
    public class RedFrontierDev : MonoBehaviour
    {
        /// <summary>
        /// The same string is passed to ToolbarControl.RegisterMod in RegisterRFLogistics and to
        /// AddToAllToolbars in CreateToolbarButton, so changing it in one place changes both.
        /// </summary>
        internal const string MODID = "LogisticsTrackerMVP_NS";
        internal const string MODNAME = "RF Logistics";
        
        /// <summary>
        /// Set by the first Awake. Any later instance sees it non-null and destroys its own
        /// GameObject, so at most one tracker holds the event subscription and the vessel
        /// dictionary.
        /// </summary>
        private static RedFrontierDev instance;
        public static RedFrontierDev Instance => instance;
        
        // UI
        private bool windowVisible = false;
        /// <summary>
        /// Starting position and size only; OnGUI stores the rect returned by the window call back
        /// here, so a dragged window keeps its new place.
        /// </summary>
        private Rect windowRect = new Rect(100, 100, 500, 400);
        /// <summary>
        /// Obtained once in Initialize and passed to the window call every GUI pass, so the window
        /// keeps the same identity across frames.
        /// </summary>
        private int windowId;
        private Vector2 scrollPosition;
        /// <summary>
        /// Added as a component on this GameObject in CreateToolbarButton and torn down explicitly
        /// in OnDestroy.
        /// </summary>
        private ToolbarControl toolbarControl;
        
        // Data
        private Dictionary<Guid, VesselInfo> trackedVessels;
        /// <summary>
        /// Grows only while the window is visible and is reset after each refresh; with the 5 s
        /// interval, an open window refreshes roughly every five seconds.
        /// </summary>
        private float timeSinceRefresh = 0f;
        private const float AUTO_REFRESH_INTERVAL = 5f;
        
        // Filter
        private string bodyFilter = "All";
        
        // Save path
        private string saveName;
        /// <summary>
        /// Built as GameData/RedFrontier/LogisticsData_&lt;save&gt;.cfg. Update swaps only the file
        /// name when the active save changes.
        /// </summary>
        private string saveFilePath;
        
        private void Awake()
        {
            // Runs on the first Awake only. A duplicate exits before Initialize, so it never
            // subscribes to events, never loads data and never adds a button.
            if (instance != null)
            {
                Destroy(gameObject);
                return;
            }
            
            instance = this;
            // Keeps the tracker alive across scene changes, so the event subscription, the
            // dictionary and the toolbar component persist from the space centre into flight and
            // the tracking station.
            DontDestroyOnLoad(gameObject);
            
            Debug.Log("[RF Logistics] Awake - Initializing...");
			// Initialize depends on the singleton already being set and runs only once per
			// tracker.
			Initialize();
        }
        
        private void Initialize()
        {
            // Must exist before LoadTracking fills it, and before Update or the drawing code reads
            // it.
            trackedVessels = new Dictionary<Guid, VesselInfo>();
            // GetControlID is a Unity IMGUI call; its return value is kept only as the window
            // identifier.
            windowId = GUIUtility.GetControlID(FocusType.Passive);
            
            // Set save path
            saveName = HighLogic.SaveFolder ?? "default";
            // A null SaveFolder falls back to "default". For example, a save folder "career1"
            // gives …/GameData/RedFrontier/LogisticsData_career1.cfg.
            string gameDataPath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
            string rfPath = Path.Combine(gameDataPath, "RedFrontier");
            
            // The folder is created up front so that the first SaveTracking can write the file
            // without its directory missing.
            if (!Directory.Exists(rfPath))
            {
                Directory.CreateDirectory(rfPath);
            }
            
            saveFilePath = Path.Combine(rfPath, $"LogisticsData_{saveName}.cfg");
            Debug.Log($"[RF Logistics] Save file: {saveFilePath}");
            
            // Load persistent data
            LoadTracking();
            
            // Create toolbar button
            CreateToolbarButton();
            
            // Subscribe to contract parameter changes
			GameEvents.Contract.onParameterChange.Add(OnParameterChanged);
            
            Debug.Log($"[RF Logistics] Initialized. Tracking {trackedVessels.Count} vessels");
			Debug.Log($"[RF Logistics] Event subscription active - listening for vessel definitions");
        }
        
		/// <summary>
    /// Creates the toolbar button for the plugin
    /// </summary>
    private void CreateToolbarButton()
    {
        // A failure here is only logged. The tracker keeps running and still registers vessels,
        // but the window then has no toolbar button to open it.
        try
        {
            toolbarControl = gameObject.AddComponent<ToolbarControl_NS.ToolbarControl>();
            // The same ToggleWindow is given for both the on and off callbacks, so each click
            // flips visibility. The button is offered in the space centre, flight and tracking
            // station scenes.
            toolbarControl.AddToAllToolbars(
                ToggleWindow,
                ToggleWindow,
                ApplicationLauncher.AppScenes.SPACECENTER | 
                ApplicationLauncher.AppScenes.FLIGHT | 
                ApplicationLauncher.AppScenes.TRACKSTATION,
                MODID,
                "rfLogisticsButton",
                "RedFrontier/Plugins/Textures/toolbar_38",
                "RedFrontier/Plugins/Textures/toolbar_24",
                MODNAME
            );

            Debug.Log("[RF Logistics] Toolbar button created successfully");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[RF Logistics] Failed to create toolbar button: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Toggles the visibility of the logistics window
    /// </summary>
    private void ToggleWindow()
    {
        // Opening the window refreshes at once, so the data shown doesn't wait up to five seconds
        // for the first timed refresh.
        windowVisible = !windowVisible;
        
        if (windowVisible)
        {
            RefreshAll();
        }
        
        Debug.Log($"[RF Logistics] Window toggled: {windowVisible}");
    }
        
        /// <summary>
        /// Runs every frame. The save-folder check happens before the visibility test, so a save
        /// switch is picked up even while the window is closed.
        /// </summary>
        private void Update()
        {
            // Loading another save from the main menu switches to that save's file and list.
            if ((HighLogic.SaveFolder ?? "default") != saveName)
            {
                saveName = HighLogic.SaveFolder ?? "default";
                // Keeps the directory of the current path and replaces only the file name, so the
                // data stays under GameData/RedFrontier.
                saveFilePath = Path.Combine(Path.GetDirectoryName(saveFilePath), $"LogisticsData_{saveName}.cfg");
                // The clear comes first because LoadTracking returns without touching the
                // dictionary when the new save has no file; otherwise the previous save's vessels
                // would stay listed.
                trackedVessels.Clear();
                LoadTracking();
            }
            
            if (!windowVisible) return;
            
            // Accumulates real frame time and so counts only time the window is visible; closing
            // the window freezes the timer where it is.
            timeSinceRefresh += Time.deltaTime;
            if (timeSinceRefresh >= AUTO_REFRESH_INTERVAL)
            {
                RefreshAll();
                timeSinceRefresh = 0f;
            }
        }
        
        /// <summary>
        /// Draws nothing while hidden. Otherwise it draws the window through
        /// ClickThruBlocker.GUILayoutWindow and stores the returned rect, so dragging and resizing
        /// persist.
        /// </summary>
        private void OnGUI()
        {
            if (!windowVisible) return;
            
            windowRect = ClickThroughFix.ClickThruBlocker.GUILayoutWindow(
                windowId,
                windowRect,
                DrawWindow,
                "RED FRONTIER LOGISTICS",
                GUILayout.MinWidth(500),
                GUILayout.MinHeight(400)
            );
        }
        
        /// <summary>
        /// Lays out the header (count and filter button), a scrolling list of body groups, and the
        /// Refresh and Close buttons. Each Begin call is paired with its End call in order, as
        /// GUILayout requires.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical();
            
            // Header
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Tracked Vessels: {trackedVessels.Count}", 
                new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
            GUILayout.FlexibleSpace();
            
            // Filter
            GUILayout.Label("Filter:", GUILayout.Width(40));
            // The button shows the current filter as its label; each click moves to the next body
            // through CycleBodyFilter.
            if (GUILayout.Button(bodyFilter, GUILayout.Width(100)))
            {
                CycleBodyFilter();
            }
            GUILayout.EndHorizontal();
            
            GUILayout.Space(5);
            
            // Vessel list
            scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.ExpandHeight(true));
            
            if (trackedVessels.Count > 0)
            {
                // Holds either every distinct body of the tracked vessels, sorted, or just the
                // single filtered body.
                var bodies = GetFilteredBodies();
                foreach (var bodyName in bodies)
                {
                    DrawBodyGroup(bodyName);
                    GUILayout.Space(10);
                }
            }
            else
            {
                GUILayout.Label("No vessels tracked yet.",
                    new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleCenter });
                GUILayout.Space(10);
                GUILayout.Label("Vessels will automatically register as you complete missions.");
            }
            
            GUILayout.EndScrollView();
            
            GUILayout.Space(5);
            
            // Bottom buttons
            GUILayout.BeginHorizontal();
            // A manual refresh does not reset timeSinceRefresh, so the next timed refresh can
            // still follow shortly after.
            if (GUILayout.Button("Refresh Now", GUILayout.Height(25)))
            {
                RefreshAll();
            }
            
            if (GUILayout.Button("Close", GUILayout.Height(25)))
            {
                // Only hides the window. Update then stops the timed refreshes until ToggleWindow
                // shows it again.
                windowVisible = false;
            }
            GUILayout.EndHorizontal();
            
            GUILayout.EndVertical();
            // Called last, so the buttons and scroll view above handle their own clicks first,
            // while dragging on empty areas moves the window.
            GUI.DragWindow();
        }
        
        /// <summary>
        /// Draws one body's header and then every tracked vessel whose stored bodyName matches, in
        /// vessel-name order. The body name comes from registration or the save file, not from the
        /// vessel's current position.
        /// </summary>
        private void DrawBodyGroup(string bodyName)
        {
            // Header
            GUILayout.Label($"═══ {bodyName.ToUpper()} SYSTEM ═══", 
                new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft });
            
            // Vessels at this body
            var vesselsAtBody = trackedVessels.Values
                .Where(v => v.bodyName == bodyName)
                .OrderBy(v => v.vesselName);
            
            foreach (var vessel in vesselsAtBody)
            {
                DrawVessel(vessel);
                GUILayout.Space(5);
            }
        }
        
        /// <summary>
        /// Shows a vessel's icon, name and status, then only the resources listed for its
        /// classification. Other stored resources are kept but hidden, so a Satellite holding only
        /// LiquidFuel shows "No resources tracked".
        /// </summary>
        private void DrawVessel(VesselInfo vessel)
        {
            GUILayout.BeginVertical(GUI.skin.box);
            
            // Name and status
            GUILayout.BeginHorizontal();
            GUILayout.Label(GetVesselIcon(vessel.classification), GUILayout.Width(25));
            GUILayout.Label(vessel.vesselName, 
                new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
            GUILayout.FlexibleSpace();
            
            string status = GetVesselStatus(vessel);
            GUILayout.Label(status, GUILayout.Width(100));
            GUILayout.EndHorizontal();
            
            // Resources
            string[] relevantResources = GetRelevantResources(vessel.classification);
            bool hasAnyResources = false;
            
            foreach (string resName in relevantResources)
            {
                // Listed resources the vessel doesn't carry are skipped, rather than drawn as
                // empty bars.
                if (vessel.resources.TryGetValue(resName, out ResourceData resource))
                {
                    DrawResource(resource);
                    hasAnyResources = true;
                }
            }
            
            if (!hasAnyResources)
            {
                GUILayout.Label("  No resources tracked", 
                    new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Italic });
            }
            
            GUILayout.EndVertical();
        }
        
        /// <summary>
        /// Amounts are rounded by F0. For example, 123.6 of 400 shows as "124 / 400  (31%)" beside
        /// the bar.
        /// </summary>
        private void DrawResource(ResourceData resource)
        {
            GUILayout.BeginHorizontal();
            
            // Resource name (short form)
            string shortName = GetResourceShortName(resource.resourceName);
            GUILayout.Label($"  {shortName}:", GUILayout.Width(50));
            
            // Progress bar
            DrawProgressBar(resource.percentage);
            
            // Amount text
            GUILayout.Label($"{resource.currentAmount:F0} / {resource.maxAmount:F0}  ({resource.percentage:F0}%)",
                GUILayout.Width(150));
            
            GUILayout.EndHorizontal();
        }
        
        /// <summary>
        /// Reserves a 150×16 rect, fills it dark grey, then draws the coloured fill inset by 1
        /// pixel, with a width of (width − 2) × percentage/100. At 50%, 148 × 0.5 gives 74 pixels.
        /// </summary>
        private void DrawProgressBar(double percentage)
        {
            Rect barRect = GUILayoutUtility.GetRect(150, 16);
            
            // Background
            GUI.DrawTexture(barRect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, 
                new Color(0.2f, 0.2f, 0.2f), 0, 0);
            
            // Fill
            Color fillColor = GetFillColor(percentage);
            Rect fillRect = new Rect(barRect.x + 1, barRect.y + 1, 
                (barRect.width - 2) * (float)(percentage / 100.0), barRect.height - 2);
            
            // A zero percentage gives zero width, so only the grey background is drawn.
            if (fillRect.width > 0)
            {
                GUI.DrawTexture(fillRect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                    fillColor, 0, 0);
            }
        }
        
        /// <summary>
        /// Strict comparisons set the boundaries: 66.0% is yellow and 33.0% is red. Only values
        /// above 66 turn green.
        /// </summary>
        private Color GetFillColor(double percentage)
        {
            if (percentage > 66) return new Color(0f, 0.8f, 0f, 1f); // Green
            if (percentage > 33) return new Color(0.8f, 0.8f, 0f, 1f); // Yellow
            return new Color(0.8f, 0f, 0f, 1f); // Red
        }
        
        /// <summary>
        /// Lander and CrewVehicle return the same glyph. Unknown, and any value not listed, falls
        /// through to the bullet.
        /// </summary>
        private string GetVesselIcon(VesselClassification classification)
        {
            switch (classification)
            {
                case VesselClassification.Satellite: return "🛰";
                case VesselClassification.OrbitalStation: return "📡";
                case VesselClassification.Lander: return "🚀";
                case VesselClassification.SurfaceBase: return "🏗";
                case VesselClassification.Rover: return "🚗";
                case VesselClassification.ISRURover: return "⚙";
                case VesselClassification.CrewVehicle: return "🚀";
                case VesselClassification.DockingTarget: return "🎯";
                default: return "•";
            }
        }
        
        /// <summary>
        /// Looks up the live vessel by id. If none exists it reports LOST; otherwise it judges the
        /// resource values stored at the last refresh, not live amounts.
        /// </summary>
        private string GetVesselStatus(VesselInfo vessel)
        {
            var vesselObj = FlightGlobals.Vessels.FirstOrDefault(v => v.id == vessel.vesselId);
            
            if (vesselObj == null) return "⚠ LOST";
            
            // Check for critical resources below 20%
            foreach (var resource in vessel.resources.Values)
            {
                // Every stored resource is checked, not only those shown for the classification.
                // The first low fuel or power entry in the dictionary's enumeration decides the
                // status.
                if ((resource.resourceName == "LiquidFuel" || resource.resourceName == "Oxidizer") 
                    && resource.percentage < 20)
                {
                    return "⚠ LOW FUEL";
                }
                // An entry with maxAmount 0 has a percentage of 0, so it counts as below 20 and
                // reports low.
                if (resource.resourceName == "ElectricCharge" && resource.percentage < 20)
                {
                    return "⚠ LOW POWER";
                }
            }
            
            return "✓ OPERATIONAL";
        }
        
        /// <summary>
        /// Known names map to fixed abbreviations. Any other name is cut to its first six
        /// characters, so "XenonGas" becomes "XenonG"; names of six characters or fewer are
        /// unchanged.
        /// </summary>
        private string GetResourceShortName(string resourceName)
        {
            switch (resourceName)
            {
                case "LiquidFuel": return "LF";
                case "Oxidizer": return "Ox";
                case "MonoPropellant": return "Mono";
                case "ElectricCharge": return "EC";
                case "Ore": return "Ore";
                case "ArgonGas": return "Argon";
                default: return resourceName.Substring(0, Math.Min(6, resourceName.Length));
            }
        }
        
        /// <summary>
        /// Decides which stored resources DrawVessel shows. Unknown and any unlisted classification
        /// get the default set of LiquidFuel, Oxidizer and ElectricCharge.
        /// </summary>
        private string[] GetRelevantResources(VesselClassification classification)
        {
            switch (classification)
            {
                case VesselClassification.Satellite:
                    return new[] { "ElectricCharge" };
                    
                case VesselClassification.Rover:
                    return new[] { "ElectricCharge", "MonoPropellant" };
                    
                case VesselClassification.ISRURover:
                    return new[] { "LiquidFuel", "Oxidizer", "ElectricCharge", "Ore" };
                    
                case VesselClassification.OrbitalStation:
                case VesselClassification.SurfaceBase:
                    return new[] { "LiquidFuel", "Oxidizer", "MonoPropellant", "ElectricCharge" };
                    
                case VesselClassification.Lander:
                case VesselClassification.CrewVehicle:
                case VesselClassification.DockingTarget:
                    return new[] { "LiquidFuel", "Oxidizer", "MonoPropellant" };
                    
                default:
                    return new[] { "LiquidFuel", "Oxidizer", "ElectricCharge" };
            }
        }
        
        /// <summary>
        /// Rebuilds the list on every click as "All" followed by the sorted distinct bodies, then
        /// steps to the next one, wrapping around. With Duna and Kerbin tracked, the filter goes
        /// All → Duna → Kerbin → All.
        /// </summary>
        private void CycleBodyFilter()
        {
            var bodies = new List<string> { "All" };
            bodies.AddRange(trackedVessels.Values.Select(v => v.bodyName).Distinct().OrderBy(b => b));
            
            // If the current filter names a body that no longer has tracked vessels, IndexOf gives
            // −1, so (−1 + 1) % count is 0 and the filter returns to "All".
            int currentIndex = bodies.IndexOf(bodyFilter);
            int nextIndex = (currentIndex + 1) % bodies.Count;
            bodyFilter = bodies[nextIndex];
        }
        
        /// <summary>
        /// A specific filter is returned as is, even if no vessel is at that body any more;
        /// DrawBodyGroup then draws just the header.
        /// </summary>
        private List<string> GetFilteredBodies()
        {
            if (bodyFilter == "All")
            {
                return trackedVessels.Values.Select(v => v.bodyName).Distinct().OrderBy(b => b).ToList();
            }
            else
            {
                return new List<string> { bodyFilter };
            }
        }
        
		/// <summary>
		/// Fires on every parameter state change but acts only on Complete, so a vessel is
		/// registered when a parameter naming it finishes.
		/// </summary>
		private void OnParameterChanged(Contract contract, ContractParameter param)
		{
			Debug.Log($"[RF Logistics] Parameter changed: {param.GetType().Name} - State: {param.State}");
			
			if (param.State != ParameterState.Complete) return;
			
			Debug.Log($"[RF Logistics] Parameter completed: {param.Title}");
			CheckParameterForVessel(param, contract);
		}
        
		/// <summary>
        /// Looks for the vessel name via the 'define' property, its backing field,
        /// or the parameter's trackedVessel, then checks child parameters
        /// </summary>
        private void CheckParameterForVessel(ContractParameter param, Contract contract)
        {
            // The "Vessel" test is a substring match on the runtime type's short name, so any
            // parameter type with "Vessel" in its name is searched. Child parameters are scanned
            // whether or not this test passes.
            string paramTypeName = param.GetType().Name;
            Debug.Log($"[RF Logistics] Checking parameter type: {paramTypeName}");
            
            // Check if it's a vessel-related parameter
            if (paramTypeName.Contains("Vessel"))
            {
                string vesselName = null;
                
                // METHOD 1: Try the 'define' property
                PropertyInfo defineProperty = param.GetType().GetProperty("define", 
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                
                // Searches public and non-public instance members. The "as string" cast gives null
                // for a non-string value, which lets the next method run.
                if (defineProperty != null)
                {
                    vesselName = defineProperty.GetValue(param, null) as string;
                    Debug.Log($"[RF Logistics] Found 'define' property with value: '{vesselName}'");
                }
                
                // METHOD 2: Try the backing field directly (alternative approach)
                if (string.IsNullOrEmpty(vesselName))
                {
                    // Tried only when the property is absent or yields null or empty. It reads the
                    // backing field of a "define" auto-property directly.
                    FieldInfo defineField = param.GetType().GetField("<define>k__BackingField", 
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    
                    if (defineField != null)
                    {
                        vesselName = defineField.GetValue(param) as string;
                        Debug.Log($"[RF Logistics] Found backing field '<define>k__BackingField' with value: '{vesselName}'");
                    }
                }
                
                // METHOD 3: Get vessel from trackedVessel
                if (string.IsNullOrEmpty(vesselName))
                {
                    // Last fallback: takes the name from a Vessel object held in a field named
                    // trackedVessel, if that field exists and holds one.
                    FieldInfo trackedVesselField = param.GetType().GetField("trackedVessel", 
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    
                    if (trackedVesselField != null)
                    {
                        Vessel vessel = trackedVesselField.GetValue(param) as Vessel;
                        if (vessel != null)
                        {
                            vesselName = vessel.vesselName;
                            Debug.Log($"[RF Logistics] Got vessel name from trackedVessel: '{vesselName}'");
                        }
                    }
                }
                
                // Registers only a non-empty name. Registration looks the vessel up by this name,
                // not by id.
                if (!string.IsNullOrEmpty(vesselName))
                {
                    RegisterVesselFromParameter(vesselName, param.Title, contract);
                }
            }
            
            // Recursively check child parameters
            FieldInfo paramsField = typeof(ContractParameter).GetField("parameters", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            
            // The field is read through typeof(ContractParameter) rather than the runtime type,
            // because reflection on a derived type does not return private fields declared on its
            // base class.
            if (paramsField != null)
            {
                var children = paramsField.GetValue(param) as System.Collections.IList;
                if (children != null && children.Count > 0)
                {
                    Debug.Log($"[RF Logistics] Parameter has {children.Count} children, checking recursively");
                    // Each element is cast to ContractParameter as it is enumerated.
                    foreach (ContractParameter child in children)
                    {
                        // Nulls are skipped, and so is the parameter itself, to avoid recursing
                        // straight back into the same object. Deeper nesting is handled by the
                        // recursive call.
                        if (child != null && child != param)
                        {
                            CheckParameterForVessel(child, contract);
                        }
                    }
                }
            }
        }
		
		/// <summary>
		/// Finds the first live vessel whose name equals vesselName. With duplicate names, that is
		/// whichever comes first in FlightGlobals.Vessels. A vessel already tracked is left as it
		/// is, without refreshing its data.
		/// </summary>
		private void RegisterVesselFromParameter(string vesselName, string parameterTitle, Contract contract)
		{
			Debug.Log($"[RF Logistics] Attempting to register: {vesselName}");
			
			// Find the vessel
			var vessel = FlightGlobals.Vessels.FirstOrDefault(v => v.vesselName == vesselName);
			
			if (vessel == null)
			{
				// No match means nothing is recorded. A later completed parameter naming the same
				// vessel can still register it.
				Debug.LogWarning($"[RF Logistics] Could not find vessel: {vesselName}");
				return;
			}
			
			// Check if already tracked
			if (trackedVessels.ContainsKey(vessel.id))
			{
				Debug.Log($"[RF Logistics] Already tracking: {vesselName}");
				return;
			}
			
			// Classify vessel
			VesselClassification classification = ClassifyVessel(vessel);
			
			// Extract resources
			var resources = ExtractResources(vessel);
			
			// Create tracking entry
			VesselInfo info = new VesselInfo
			{
				vesselId = vessel.id,
				vesselName = vesselName,
				bodyName = vessel.mainBody.bodyName,
				classification = classification,
				resources = resources,
				lastUpdateUT = Planetarium.GetUniversalTime(),
				deployedByContract = contract.Title
			};
			
			// Keyed by the live vessel's id, so a renamed vessel keeps its entry, while the stored
			// vesselName stays the name found in the contract.
			trackedVessels[vessel.id] = info;
			
			// Save
			SaveTracking();
			
			// Posts a 3-second on-screen notice so the player sees the registration without
			// opening the window.
			ScreenMessages.PostScreenMessage(
				$"Logistics: {vesselName} registered",
				3f,
				ScreenMessageStyle.UPPER_LEFT);
			
			Debug.Log($"[RF Logistics] Successfully registered: {vesselName} ({classification}) at {vessel.mainBody.bodyName}");
		}
        
        /// <summary>
        /// Checks run in a fixed order and the first match wins. A Station-type vessel with wheels
        /// becomes Rover, and one with both a harvester and a converter becomes ISRURover
        /// regardless of its type. Types not handled fall to Unknown.
        /// </summary>
        private VesselClassification ClassifyVessel(Vessel vessel)
        {
            // Check for ISRU equipment
            bool hasHarvester = vessel.FindPartModulesImplementing<ModuleResourceHarvester>().Count > 0;
            // A harvester alone, or a converter alone, doesn't count as ISRU; such a vessel goes
            // on to the wheel and type checks.
            bool hasConverter = vessel.FindPartModulesImplementing<ModuleResourceConverter>().Count > 0;
            
            if (hasHarvester && hasConverter)
            {
                return VesselClassification.ISRURover;
            }
            
            // Check if rover
            bool hasWheels = vessel.Parts.Any(p => 
                p.Modules.Cast<PartModule>().Any(m => 
                    m.GetType().Name.Contains("Wheel") || m.GetType().Name.Contains("ModuleWheel")));
            
            // Wheels are detected by a substring "Wheel" in any part module's type name, so any
            // module class with that word in its name counts.
            if (hasWheels)
            {
                return VesselClassification.Rover;
            }
            
            // Check vessel type
            if (vessel.vesselType == VesselType.Probe || vessel.vesselType == VesselType.Relay)
            {
                return VesselClassification.Satellite;
            }
            
            if (vessel.vesselType == VesselType.Lander)
            {
                return VesselClassification.Lander;
            }
            
            if (vessel.vesselType == VesselType.Ship)
            {
                return VesselClassification.CrewVehicle;
            }
            
            // Station and Base are split by situation: landed or splashed gives SurfaceBase, and
            // anything else (orbit, flight) gives OrbitalStation.
            if (vessel.vesselType == VesselType.Station || vessel.vesselType == VesselType.Base)
            {
                // Check if landed or in orbit
                if (vessel.Landed || vessel.Splashed)
                {
                    return VesselClassification.SurfaceBase;
                }
                return VesselClassification.OrbitalStation;
            }
            
            return VesselClassification.Unknown;
        }
        
        /// <summary>
        /// Sums amount and maxAmount for each resource name over all parts. For example, LiquidFuel
        /// tanks at 100/200 and 50/200 give 150/400, which is 37.5%.
        /// </summary>
        private Dictionary<string, ResourceData> ExtractResources(Vessel vessel)
        {
            Dictionary<string, ResourceData> resources = new Dictionary<string, ResourceData>();
            
            // Accumulate resources across all parts
            Dictionary<string, (double current, double max)> totals = 
                new Dictionary<string, (double, double)>();
            
            foreach (Part part in vessel.Parts)
            {
                foreach (PartResource res in part.Resources)
                {
                    // The first sighting of a name seeds a zero total, so later parts add to it.
                    if (!totals.ContainsKey(res.resourceName))
                    {
                        totals[res.resourceName] = (0, 0);
                    }
                    
                    var (current, max) = totals[res.resourceName];
                    totals[res.resourceName] = (current + res.amount, max + res.maxAmount);
                }
            }
            
            // An unloaded vessel has no parts, so its amounts are read from its part snapshots.
            if (!vessel.loaded)
            {
                // Snapshot amounts are added into the same totals, keyed by resource name, in the
                // same way as the parts above.
                foreach (ProtoPartResourceSnapshot res in vessel.protoVessel.protoPartSnapshots.SelectMany(p => p.resources))
                {
                    var (current, max) = totals.TryGetValue(res.resourceName, out var total) ? total : (0, 0);
                    totals[res.resourceName] = (current + res.amount, max + res.maxAmount);
                }
            }
            
            // Convert to ResourceData
            foreach (var kvp in totals)
            {
                // Only current and max are stored; ResourceData computes the percentage from them
                // whenever it is read.
                resources[kvp.Key] = new ResourceData
                {
                    resourceName = kvp.Key,
                    currentAmount = kvp.Value.current,
                    maxAmount = kvp.Value.max
                };
            }
            
            return resources;
        }
        
        /// <summary>
        /// Re-extracts resources for every tracked vessel that still exists. Vessels not found keep
        /// their last stored data and stay in the dictionary.
        /// </summary>
        private void RefreshAll()
        {
            int updated = 0;
            int notFound = 0;
            
            // Iterates over a copy of the keys taken before the loop starts.
            var vesselIds = trackedVessels.Keys.ToList();
            
            foreach (var vesselId in vesselIds)
            {
                var vessel = FlightGlobals.Vessels.FirstOrDefault(v => v.id == vesselId);
                
                if (vessel != null)
                {
                    // Update resources
                    var info = trackedVessels[vesselId];
                    // VesselInfo is a class, so assigning through info updates the entry held in
                    // the dictionary without re-inserting it.
                    info.resources = ExtractResources(vessel);
                    info.lastUpdateUT = Planetarium.GetUniversalTime();
                    updated++;
                }
                else
                {
                    notFound++;
                }
            }
            
            // Every key is counted as either updated or not found, so this saves whenever any
            // vessel is tracked; an empty dictionary is not written.
            if (updated > 0 || notFound > 0)
            {
                SaveTracking();
            }
            
            Debug.Log($"[RF Logistics] Refreshed {updated} vessels ({notFound} not found)");
        }
        
        /// <summary>
        /// Replaces the dictionary with the file's contents. A missing file, or a null result from
        /// ConfigNode.Load, returns before the clear, so the current entries remain.
        /// </summary>
        private void LoadTracking()
        {
            if (!File.Exists(saveFilePath))
            {
                Debug.Log("[RF Logistics] No existing save file");
                return;
            }
            
            try
            {
                ConfigNode rootNode = ConfigNode.Load(saveFilePath);
                if (rootNode == null) return;
                
                // Entries are added one by one after this clear. If a later VESSEL node fails to
                // parse, the vessels read before it stay loaded and the rest are lost until the
                // next save.
                trackedVessels.Clear();
                
                foreach (ConfigNode vesselNode in rootNode.GetNodes("VESSEL"))
                {
                    // The Guid, the enum name and the doubles must parse, or the catch below ends
                    // the load. The doubles are read with double.Parse, matching the ToString used
                    // in SaveTracking; a missing deployedBy becomes "Unknown".
                    var info = new VesselInfo
                    {
                        vesselId = new Guid(vesselNode.GetValue("id")),
                        vesselName = vesselNode.GetValue("name"),
                        bodyName = vesselNode.GetValue("body"),
                        classification = (VesselClassification)Enum.Parse(
                            typeof(VesselClassification), vesselNode.GetValue("classification")),
                        lastUpdateUT = double.Parse(vesselNode.GetValue("lastUpdate")),
                        deployedByContract = vesselNode.GetValue("deployedBy") ?? "Unknown",
                        resources = new Dictionary<string, ResourceData>()
                    };
                    
                    // Load resources
                    foreach (ConfigNode resNode in vesselNode.GetNodes("RESOURCE"))
                    {
                        ResourceData res = new ResourceData
                        {
                            resourceName = resNode.GetValue("name"),
                            currentAmount = double.Parse(resNode.GetValue("current")),
                            maxAmount = double.Parse(resNode.GetValue("max"))
                        };
                        
                        // If a node lists the same resource name twice, the later value replaces
                        // the earlier one.
                        info.resources[res.resourceName] = res;
                    }
                    
                    // Indexer assignment means a repeated id in the file keeps the last node.
                    trackedVessels[info.vesselId] = info;
                }
                
                Debug.Log($"[RF Logistics] Loaded {trackedVessels.Count} vessels");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[RF Logistics] Failed to load: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// Rebuilds the whole file from the dictionary on every call and overwrites the previous
        /// contents. A failure is logged, and the in-memory data is kept either way.
        /// </summary>
        private void SaveTracking()
        {
            try
            {
                ConfigNode rootNode = new ConfigNode();
                
                foreach (var info in trackedVessels.Values)
                {
                    ConfigNode vesselNode = rootNode.AddNode("VESSEL");
                    vesselNode.AddValue("id", info.vesselId.ToString());
                    vesselNode.AddValue("name", info.vesselName);
                    vesselNode.AddValue("body", info.bodyName);
                    vesselNode.AddValue("classification", info.classification.ToString());
                    vesselNode.AddValue("lastUpdate", info.lastUpdateUT.ToString());
                    vesselNode.AddValue("deployedBy", info.deployedByContract);
                    
                    // Save resources
                    foreach (var resource in info.resources.Values)
                    {
                        ConfigNode resNode = vesselNode.AddNode("RESOURCE");
                        resNode.AddValue("name", resource.resourceName);
                        resNode.AddValue("current", resource.currentAmount.ToString());
                        resNode.AddValue("max", resource.maxAmount.ToString());
                    }
                }
                
                // Writes to whichever save's path is current, so data goes to the file for the
                // active save.
                rootNode.Save(saveFilePath);
                Debug.Log($"[RF Logistics] Saved {trackedVessels.Count} vessels");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[RF Logistics] Failed to save: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// Saves before unsubscribing, so the last state is written. Removing the handler stops
        /// events from calling into a destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            SaveTracking();
            GameEvents.Contract.onParameterChange.Remove(OnParameterChanged);

            // Clean up toolbar button
            if (toolbarControl != null)
            {
                // The toolbar control is shut down before its component is destroyed.
                toolbarControl.OnDestroy();
                Destroy(toolbarControl);
            }

            Debug.Log("[RF Logistics] Destroyed");
        }
    }
    
    /// <summary>
    /// Register with ToolbarController for toolbar support
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class RegisterRFLogistics : MonoBehaviour
    {
        /// <summary>
        /// Runs at the main menu and registers MODID and MODNAME with ToolbarController, separately
        /// from the tracker that later adds the button in the space centre.
        /// </summary>
        private void Start()
        {
            ToolbarControl_NS.ToolbarControl.RegisterMod(
                RedFrontier.Logistics.RedFrontierDev.MODID, 
                RedFrontier.Logistics.RedFrontierDev.MODNAME,
                false, true, true);
            Debug.Log("[RF Logistics] Registered with ToolbarController");
        }
    }
    
    /// <summary>
    /// Tracked vessel information
    /// </summary>
    public class VesselInfo
    {
        /// <summary>
        /// vesselId repeats the dictionary key and is the identity used to find the live vessel;
        /// vesselName is the name taken from the contract parameter. lastUpdateUT is set at
        /// registration and on refresh and is written to the file, but the window doesn't display
        /// it.
        /// </summary>
        public Guid vesselId;
        public string vesselName;
        public string bodyName;
        public VesselClassification classification;
        public Dictionary<string, ResourceData> resources;
        public double lastUpdateUT;
        /// <summary>
        /// Holds the registering contract's title, or "Unknown" when a loaded node lacks it.
        /// </summary>
        public string deployedByContract;
    }
    
    /// <summary>
    /// Resource tracking data
    /// </summary>
    public class ResourceData
    {
        /// <summary>
        /// Totals for one resource across a whole vessel, keyed by resourceName in
        /// VesselInfo.resources.
        /// </summary>
        public string resourceName;
        public double currentAmount;
        public double maxAmount;
        
        /// <summary>
        /// A max of zero yields 0 instead of dividing by zero. For example, 150 of 400 gives 37.5;
        /// values are not clamped to 100.
        /// </summary>
        public double percentage => maxAmount > 0 ? (currentAmount / maxAmount * 100.0) : 0;
    }
}
