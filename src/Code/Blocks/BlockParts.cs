/*
 * Holds small block behaviours: empty asset and spawner types, a BlockEffect that pulses its scale
 * once and then destroys its object, and black holes and block streams. These stay listed in a
 * static tracker while they are enabled, and BlockGridManager's arguments can carry that tracker.
 */
using System.Collections;
using com.beltelor.LORVARELLib.Components.Interfaces;
using com.beltelor.LORVARELLib.Data;
using UnityEngine;

namespace Code.Blocks {
  public class BlockType : ScriptableObject { }

  public class BlocksCraftingTable : ScriptableObject { }

  /// <summary>Swells its own scale to its peak and back over the duration, then removes itself.</summary>
  public class BlockEffect : MonoBehaviour {
    public float duration = 0.5f;
    [SerializeField] float peakScale = 1.2f;

    public void Start() => StartCoroutine(animate());

    IEnumerator animate() {
      for (var t = 0f; t < duration; t += Time.deltaTime) {
        // swell rises from 0 to 1 at half the duration and falls back. With duration 0.5 and peak
        // 1.2, t 0.125 gives swell 0.5 and scale 1.1, and t 0.25 gives 1.2.
        var swell = 1 - System.Math.Abs(2 * t / duration - 1);
        transform.localScale = Vector3.one * Mathf.Lerp(1, peakScale, swell);
        yield return null;
      }
      transform.localScale = Vector3.one;
      yield return null;
      Destroy(gameObject);
    }
  }

  public class CreatureSpawner : MonoBehaviour { }

  public class BlackHole : MonoBehaviour, IMB_OnEnable, IMB_OnDisable {
    public static readonly ActiveInstanceTracker<BlackHole> instances = new ActiveInstanceTracker<BlackHole>();
    public void OnEnable() => instances.onEnable(this);
    public void OnDisable() => instances.onDisable(this);
  }

  public class BlockStream : MonoBehaviour, IMB_OnEnable, IMB_OnDisable {
    public static readonly ActiveInstanceTracker<BlockStream> instances = new ActiveInstanceTracker<BlockStream>();
    public void OnEnable() => instances.onEnable(this);
    public void OnDisable() => instances.onDisable(this);
  }
}
