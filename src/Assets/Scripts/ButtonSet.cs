/*
 * Relays arrow button presses as static events that listeners subscribe to on the class, needing
 * no reference to a button instance.
 */
using System;
using UnityEngine;

public class ButtonSet : MonoBehaviour
{
    public static event Action OnUp;
    public static event Action OnDown;
    public static event Action OnLeft;
    public static event Action OnRight;

    // Called by the on-screen arrow buttons
    public void Up() { OnUp?.Invoke(); }
    public void Down() { OnDown?.Invoke(); }
    public void Left() { OnLeft?.Invoke(); }
    public void Right() { OnRight?.Invoke(); }
}
