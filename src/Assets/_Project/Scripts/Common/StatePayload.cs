/*
 * Serializable struct pairing an integer tick with arrays of positions and directions; in a
 * default value both arrays are null.
 */
using UnityEngine;

[System.Serializable]
public struct StatePayload {
    public int tick;
    public Vector2[] positions;
    public Vector2[] directions;
}
