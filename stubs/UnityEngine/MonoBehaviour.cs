// Stand-in for the Unity engine, which can't be had here: behaviours and the frame loop that
// runs their coroutines.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        private static double _clock;

        public static bool AnyCoroutineRunning => Running.Count > 0;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            Resume(coroutine);
            return coroutine;
        }

        // The engine's frame loop: a host calls it to advance the clock by one frame's time.
        public static void RunFrame(float deltaTime)
        {
            _clock += deltaTime;

            foreach (Coroutine coroutine in Running.ToArray())
            {
                if (coroutine.ResumeAt <= _clock)
                {
                    Running.Remove(coroutine);
                    Resume(coroutine);
                }
            }
        }

        internal static void StopCoroutines(GameObject gameObject)
        {
            Running.RemoveAll(coroutine => coroutine.Owner.gameObject == gameObject);
        }

        private static void Resume(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext())
            {
                return;
            }

            // Anything other than WaitForSeconds waits for the next frame.
            WaitForSeconds wait = coroutine.Routine.Current as WaitForSeconds;
            coroutine.ResumeAt = _clock + (wait?.Seconds ?? 0f);
            Running.Add(coroutine);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal double ResumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }
}
