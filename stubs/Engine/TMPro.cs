// Stand-in for TextMeshPro: a text prints to the console when it changes, in place of the renderer.
using UnityEngine;

namespace TMPro;

public class TMP_Text : MonoBehaviour
{
    string value;

    public string text
    {
        get => value;
        set
        {
            if (this.value == value) return;
            this.value = value;
            Console.WriteLine(name + ": " + value);
        }
    }
}
