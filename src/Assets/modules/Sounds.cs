/*
 * Plays one-shot clips through a single shared AudioSource, made on first use on a "Sounds" object
 * kept across scene loads, and loops continuous sounds on a source added to their own object.
 * Asset and caller volumes multiply: a SoundInfo of volume 0.5 played at 0.6 sounds at 0.3.
 * SoundEffectPlayer takes the caller volume from a replaceable function of position.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Assets.modules.module_sounds {
  [Serializable]
  public class Audio {
    public AudioClip clip;
    public float volume = 1;
  }

  public static class AudioPlayer {
    static AudioSource source;

    internal static AudioSource oneShots {
      get {
        // Unity's bool test on objects is false both before first use and after the object is
        // destroyed, so a destroyed source is made again.
        if (!source) {
          var go = new GameObject("Sounds");
          Object.DontDestroyOnLoad(go);
          source = go.AddComponent<AudioSource>();
        }
        return source;
      }
    }

    public static void play(Audio audio) => oneShots.PlayOneShot(audio.clip, audio.volume);
  }

  public class SoundInfo : ScriptableObject {
    public enum PlayIn { currentScene, allScenes }

    public AudioClip clip;
    public float volume = 1;

    public void play(float volume = 1, PlayIn playIn = PlayIn.currentScene) =>
      AudioPlayer.oneShots.PlayOneShot(clip, this.volume * volume);
  }

  public static class SoundInfoExts {
    public static void playIfSet(this SoundInfo sound, SoundInfo.PlayIn playIn = SoundInfo.PlayIn.currentScene) {
      if (sound) sound.play(playIn: playIn);
    }
  }

  public class ContinuousSoundInfo : ScriptableObject {
    public AudioClip clip;
    public float volume = 1;

    /// <summary>The curve at the distance from the main camera, as a share of the maximum distance.</summary>
    public static float calculateVolume(Vector3 position, AnimationCurve curve, float maxDistance) {
      var listener = Camera.main;
      // Only x and y count: with max distance 10, a sound 5 units off sideways reads the curve at
      // 0.5. With no main camera the volume is 1.
      return listener ? curve.Evaluate(((Vector2) (position - listener.transform.position)).magnitude / maxDistance) : 1;
    }
  }

  public class ContinuousSoundPlayer : MonoBehaviour {
    ContinuousSoundInfo info;
    AudioSource source;

    /// <summary>
    /// Must run before playWithVolume or setVolume, which read the source and info set here.
    /// </summary>
    public void init(ContinuousSoundInfo info) {
      this.info = info;
      source = gameObject.AddComponent<AudioSource>();
      source.clip = info.clip;
      source.loop = true;
    }

    public void playWithVolume(float volume) {
      setVolume(volume);
      source.Play();
    }

    public void setVolume(float volume) => source.volume = info.volume * volume;
    public void stop() => source.Stop();
  }

  /// <summary>Plays sounds at a position, as loud as the current volume function says there.</summary>
  public static class SoundEffectPlayer {
    public delegate float VolumeFromPosition(Vector3 position);
    public static VolumeFromPosition volumeFromPosition = _ => 1;
    public static void play(SoundInfo sound, Vector3 position) => sound.play(volumeFromPosition(position));
  }
}
