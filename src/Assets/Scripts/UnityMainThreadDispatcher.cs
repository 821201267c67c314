/*
 * Runs queued actions on Unity's main thread: Enqueue may be called from any thread, and Update
 * drains the whole queue each frame under the same lock. Instance() may create a GameObject, so
 * its first call has to happen on the main thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UnityMainThreadDispatcher : MonoBehaviour
{
    private readonly Queue<Action> _executionQueue = new Queue<Action>();
    
    private static UnityMainThreadDispatcher _instance;
    
    public static UnityMainThreadDispatcher Instance()
    {
        if (_instance == null)
        {
            GameObject go = new GameObject("UnityMainThreadDispatcher");
            _instance = go.AddComponent<UnityMainThreadDispatcher>();
            DontDestroyOnLoad(go);
        }
        
        return _instance;
    }
    
    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
    }
    
    private void Update()
    {
        lock (_executionQueue)
        {
            while (_executionQueue.Count > 0)
            {
                // The lock is re-entrant for the main thread, so an action that enqueues another
                // still gets it run in this same drain.
                _executionQueue.Dequeue().Invoke();
            }
        }
    }
    
    public void Enqueue(Action action)
    {
        lock (_executionQueue)
        {
            _executionQueue.Enqueue(action);
        }
    }
    
    /// <summary>
    /// Runs a coroutine to its end here and now, waiting on its web requests: for a stop or destroy, which a started coroutine does not outlive
    /// </summary>
    public static void RunToEnd(IEnumerator routine)
    {
        // Only AsyncOperation yields are waited on, polled every 10 ms. Any other yield value,
        // such as WaitForSeconds or null, is passed over at once.
        while (routine.MoveNext())
        {
            while (routine.Current is AsyncOperation operation && !operation.isDone) System.Threading.Thread.Sleep(10);
        }
    }
}
