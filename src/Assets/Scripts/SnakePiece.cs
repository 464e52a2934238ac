/*
 * Networked snake segment with owner id, movement direction and head flag.
 */
using Mirror;
using UnityEngine;

public class SnakePiece : NetworkBehaviour
{
    public string userId;
    public Vector2 direction;
    public bool isHead;
}
