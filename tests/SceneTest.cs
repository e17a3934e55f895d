/*
 * Base for the echo tests: it resets the static Engine and reseeds Random before each test, then
 * loads an emitter, steps frames with keys held and reads back rays and segments. Engine, Random
 * and Time are shared statics, so the attribute below runs tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using DarkEcho;
using EchoExample;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EchoTests
{
    /// <summary>Each test starts from an empty scene and loads its objects through the example's Level.</summary>
    public abstract class SceneTest
    {
        protected SceneTest()
        {
            Engine.Reset();
            // Seed 1 gives every test the same random sequence, no matter which tests ran earlier.
            Random.InitState(1);
        }

        /// <summary>
        /// Passing false counts only active rays; the first test passes true to count the idle ones
        /// as well.
        /// </summary>
        protected static int ActiveRays => Object.FindObjectsOfType<EchoRay2D>(false).Length;
        protected static LineRenderer[] Segments => Object.FindObjectsOfType<LineRenderer>(false).Where(l => l.enabled).ToArray();

        protected static void Run(float seconds, params Key[] keys) => RunUntil(() => false, seconds, keys);

        /// <summary>Runs frames of 1/60 s with the keys held until the condition holds; says whether it did.</summary>
        protected static bool RunUntil(Func<bool> condition, float seconds, params Key[] keys)
        {
            Keyboard.current.Hold(keys);
            // The frame count is rounded, so 0.3 s is 18 frames; the condition is checked after
            // each frame.
            for (int frame = 0; frame < Mathf.RoundToInt(seconds * 60f); frame++)
            {
                Engine.Frame(1f / 60f);
                if (condition())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Masks are set to Level's layers first and the test's fields after, so a test can
        /// override them.
        /// </summary>
        protected static EchoEmitter2D Emitter(Vector2 at, params (string, object)[] fields) =>
            Engine.Load("Emitter", at, go => Engine.Set(
                Engine.Set(go.AddComponent<EchoEmitter2D>(), ("wallMask", Level.Walls), ("zoneMask", Level.Zones), ("listenerMask", Level.Listeners)),
                fields)).GetComponent<EchoEmitter2D>();

        /// <summary>How far from the origin the farthest point of a visible ray is.</summary>
        protected static float Reach(Vector2 origin) =>
            Segments.SelectMany(l => Enumerable.Range(0, l.positionCount).Select(i => Vector2.Distance(l.GetPosition(i), origin))).Max();

        protected static Vector2 Tip()
        {
            LineRenderer line = Segments.Last();
            return line.GetPosition(line.positionCount - 1);
        }

        /// <summary>
        /// Captures Console output, which is where the stub's Debug.Log writes, and restores the
        /// old writer even if run throws.
        /// </summary>
        protected static string ConsoleOf(Action run)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }
    }
}
