// Stand-in for the Auto Map Pins mod, which Plugin finds by reflection: the portal pins its player hid from the map.
using System.Collections.Generic;
using UnityEngine;

namespace AutoMapPins
{
    public static class PortalPins
    {
        private static readonly HashSet<Vector3> s_hidden = new HashSet<Vector3>();
        public static int Hidden(Vector3 position) { return s_hidden.Contains(position) ? 1 : 0; }
        public static bool SetHidden(Vector3 position, bool hidden) { return hidden ? s_hidden.Add(position) : s_hidden.Remove(position); }
    }
}
