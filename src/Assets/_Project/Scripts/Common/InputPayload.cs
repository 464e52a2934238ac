/*
 * Serializable value pairing an integer tick with a two-dimensional direction vector.
 */
using UnityEngine;

[System.Serializable]
public struct InputPayload {
    public int tick;
    public Vector2 direction;
}
