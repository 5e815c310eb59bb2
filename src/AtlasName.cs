/*
 * Component that stores an atlas name on a game object for other code to read.
 */
using UnityEngine;

public class AtlasName : MonoBehaviour
{
    public string atlasName;
}
