// Stand-in for the Mirror networking library: a plain stand-in, not the real thing. It holds only
// the registry of spawnable prefabs that the plug-in searches.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();
    }
}
