// Stand-in for the UnityMainThreadDispatcher package, so that the screen can run here without it: actions enqueued
// from any thread run in its Update on the main thread. Only the members that the project's code calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static readonly Queue<Action> queue = new Queue<Action>();
    private static UnityMainThreadDispatcher instance;

    public static UnityMainThreadDispatcher Instance() =>
        instance ?? throw new Exception("UnityMainThreadDispatcher is not in the scene");

    private void Awake() => instance = this;

    public void Update()
    {
        while (true)
        {
            Action action;
            lock (queue)
            {
                if (queue.Count == 0)
                {
                    return;
                }
                action = queue.Dequeue();
            }
            action();
        }
    }

    public void Enqueue(Action action)
    {
        lock (queue)
        {
            queue.Enqueue(action);
        }
    }
}
