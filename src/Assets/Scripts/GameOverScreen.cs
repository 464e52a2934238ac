/*
 * Show activates the end panel with a win or lose message; Processed then sets a separate
 * confirmation text.
 */
using TMPro;
using UnityEngine;

public class GameOverScreen : MonoBehaviour
{
    public TMP_Text resultText;
    public TMP_Text processedText;

    public void Show(bool youWin)
    {
        gameObject.SetActive(true);
        resultText.text = youWin ? "You win!" : "You lose!";
    }

    public void Processed()
    {
        processedText.text = "Result processed";
    }
}
