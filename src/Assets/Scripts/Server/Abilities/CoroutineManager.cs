/*
 * Runs an action after a delay: InvokeMethod starts a coroutine on the shared instance that waits
 * the given seconds, then calls it.
 */
using System;
using System.Collections;
using UnityEngine;

public class CoroutineManager : MonoBehaviour
{
    public static CoroutineManager Instance { get; private set; }

    private void Awake()
    {
        // Each Awake overwrites Instance, so InvokeMethod needs at least one instance awake.
        Instance = this;
    }

    public static Coroutine InvokeMethod(Action method, float waitTime)
    {
        return Instance.StartCoroutine(InvokeMethodCoroutine());

        IEnumerator InvokeMethodCoroutine()
        {
            yield return new WaitForSeconds(waitTime);
            method();
        }
    }
}
