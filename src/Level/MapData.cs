/*
 * Map identifiers, a threat placed with position, yaw and grid cell, and the placement kinds.
 */
using UnityEngine;

namespace GALMETO.Level
{
    public enum MapId { City, Pond, Factory, Farm }

    public struct PlacedThreat
    {
        public ThreatDefinition Definition;
        public Vector3 Position;
        public float Yaw;
        public Vector2Int Cell;
    }

    public enum PlacementKind { Ground, GroundCell, Emplacement }
}
