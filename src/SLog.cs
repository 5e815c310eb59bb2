/*
 * Thin wrapper that forwards info and error messages to Unity's Debug log.
 */
using UnityEngine;

public class SLog
{
    public static void info(string msg)
    {
        Debug.Log(msg);
    }

    public static void error(string msg)
    {
        Debug.LogError(msg);
    }
}
