using UnityEngine;
using UnityEngine.SceneManagement;

namespace DarkEcho
{
    /// <summary>
    /// Ends the level: a wide zone that names this object calls NextLevelWait when the player enters
    /// it, and the next scene in the build order is loaded after the delay.
    /// </summary>
    public sealed class EndLevel : MonoBehaviour
    {
        [SerializeField, Min(0f)] private float nextLevelDelay = 1f;

        public void NextLevelWait()
        {
            Invoke("LoadNextLevel", nextLevelDelay);
        }

        private void LoadNextLevel()
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex + 1);
        }
    }
}
