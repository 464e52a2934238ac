/*
 * Plays turn, crunch and death clips as one-shots on a shared audio source.
 */
using UnityEngine;

public class SFXManager : MonoBehaviour
{
    public static SFXManager instance;

    public AudioSource audioSource;
    public AudioClip turnClip;
    public AudioClip crunchClip;
    public AudioClip deathClip;

    private void Awake()
    {
        // The latest instance to wake replaces this static reference.
        instance = this;
    }

    public void PlayTurn() { audioSource.PlayOneShot(turnClip); }
    public void PlayCrunch() { audioSource.PlayOneShot(crunchClip); }
    public void PlayDeath() { audioSource.PlayOneShot(deathClip); }
}
