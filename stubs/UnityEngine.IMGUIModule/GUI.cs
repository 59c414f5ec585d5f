/*
 * Stand-in for Unity's immediate-mode GUI module, with the one member the plugin calls,
 * GUI.Button, and a host side that queues a click and reads back the labels drawn.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        static float? clickX, clickY;

        /// <summary>Host side: the label of every button drawn, in order.</summary>
        public static readonly List<string> Labels = new List<string>();

        /// <summary>
        /// Host side: a click at a screen point, taken by the next button drawn over it. Example:
        /// Click(1500, 920) hits a button at (1382, 907) that is 320 by 36 pixels.
        /// </summary>
        public static void Click(float x, float y) { clickX = x; clickY = y; }

        public static bool Button(Rect position, string text)
        {
            Labels.Add(text);
            bool hit = clickX >= position.x && clickX <= position.x + position.width && clickY >= position.y && clickY <= position.y + position.height;
            if (hit) clickX = clickY = null;
            return hit;
        }
    }
}
