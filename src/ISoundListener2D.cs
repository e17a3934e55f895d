using UnityEngine;

namespace DarkEcho
{
    /// <summary>
    /// Implement this on any object that should react to an echo.
    /// </summary>
    public interface ISoundListener2D
    {
        void HearEcho(Vector2 hitPoint);
    }
}
