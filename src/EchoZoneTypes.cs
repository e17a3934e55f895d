/*
 * Enumerations for actor kinds and echo zone types.
 */
using UnityEngine;

namespace DarkEcho
{
    public enum EchoActorKind
    {
        Player,
        Enemy
    }

    public enum EchoZoneType
    {
        Normal,
        Lava,
        Water,
        Wide,
        Custom
    }
}
