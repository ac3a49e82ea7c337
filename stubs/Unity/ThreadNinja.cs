// Stand-in for Thread Ninja (CielaSpike), so that the screen can run here without it: the routine runs on a background
// thread; from Ninja.JumpToUnity to Ninja.JumpBack it runs on the main thread inside the frame loop.
// Only the members that the project's code calls.
using System.Collections;
using System.Threading;
using UnityEngine;

namespace CielaSpike
{
    public static class Ninja
    {
        public static readonly object JumpToUnity = new object();
        public static readonly object JumpBack = new object();
    }

    public class Task
    {
        private readonly IEnumerator routine;
        private volatile bool inBackground;
        private volatile bool done;

        internal Task(IEnumerator routine) => this.routine = routine;

        // A coroutine that ends with the task
        public IEnumerator Wait()
        {
            while (!done)
            {
                yield return null;
            }
        }

        public void Cancel() => done = true;

        internal IEnumerator Drive()
        {
            while (!done)
            {
                inBackground = true;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    while (!done && Step(Ninja.JumpToUnity))
                    {
                    }
                    inBackground = false;
                });
                while (inBackground)
                {
                    yield return null;
                }
                while (!done && Step(Ninja.JumpBack))
                {
                    yield return routine.Current;
                }
            }
        }

        // Steps the routine: false when it reaches the jump, or ends or fails, which ends the task
        private bool Step(object jump)
        {
            try
            {
                if (routine.MoveNext())
                {
                    return routine.Current != jump;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
            done = true;
            return false;
        }
    }

    public static class ThreadNinjaMonoBehaviourExtensions
    {
        public static Coroutine StartCoroutineAsync(this MonoBehaviour behaviour, IEnumerator routine, out Task task)
        {
            task = new Task(routine);
            return behaviour.StartCoroutine(task.Drive());
        }
    }
}
