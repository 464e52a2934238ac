/*
 * Serializable enum with exactly two values, Master and Client.
 */
using UnityEngine;


[System.Serializable]
public enum PlayerType { Master, Client }
