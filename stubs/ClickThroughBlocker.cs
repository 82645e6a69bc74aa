// Stand-in for the ClickThroughBlocker mod, not the mod itself: its window hands on to GUILayout.
using UnityEngine;

namespace ClickThroughFix
{
    public static class ClickThruBlocker
    {
        public static Rect GUILayoutWindow(int id, Rect screenRect, GUI.WindowFunction func, string text,
            params GUILayoutOption[] options) => GUILayout.Window(id, screenRect, func, text, options);
    }
}
