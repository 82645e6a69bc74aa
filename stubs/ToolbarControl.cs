// Stand-in for the ToolbarController mod, not the mod itself: a button that the host clicks.
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace ToolbarControl_NS
{
    public class ToolbarControl : MonoBehaviour
    {
        /// <summary>The registered mods: id to display name.</summary>
        public static readonly Dictionary<string, string> RegisteredMods = new Dictionary<string, string>();

        private Action onTrue;
        private Action onFalse;
        private bool buttonActive;

        public static void RegisterMod(string nameSpace, string displayName = "", bool useBlizzy = false,
            bool useStock = true, bool noneAllowed = true)
        {
            RegisteredMods[nameSpace] = displayName;
        }

        public void AddToAllToolbars(Action onTrue, Action onFalse, ApplicationLauncher.AppScenes visibleInScenes,
            string nameSpace, string toolbarId, string largeToolbarIcon, string smallToolbarIcon, string toolTip = "")
        {
            this.onTrue = onTrue;
            this.onFalse = onFalse;
        }

        /// <summary>The host clicks the button: its state flips, calling onTrue, then onFalse on the next click.</summary>
        public void Click()
        {
            buttonActive = !buttonActive;
            (buttonActive ? onTrue : onFalse)?.Invoke();
        }

        public void OnDestroy()
        {
            onTrue = null;
            onFalse = null;
        }
    }
}
