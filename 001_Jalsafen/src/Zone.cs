using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// A named circle of a map with its monster level band and its map colour. WorldGen adds
    /// them to World.Zones; World.ZoneAt picks the one a point lies in, and Spawner and Rift roll
    /// levels from minLvl..maxLvl.
    /// </summary>
    public class Zone
    {
        public string name;
        public Vector3 center;
        public float radius;
        public int minLvl, maxLvl;
        public Color color;

        public Zone(string name, Vector3 center, float radius, int minLvl, int maxLvl, Color color)
        {
            this.name = name;
            this.center = center;
            this.radius = radius;
            this.minLvl = minLvl;
            this.maxLvl = maxLvl;
            this.color = color;
        }
    }
}
