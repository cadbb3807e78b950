// Replacement for DOTween (not served by NuGet), written from its callers in this project: local
// rotation tweens played frame by frame on the engine's coroutines.
using System.Collections;
using UnityEngine;

namespace DG.Tweening {
  public enum Ease { Linear }

  public class Tweener {
    bool killed;
    public void Kill() => killed = true;
    /// <summary>Linear is the only ease that the game passes.</summary>
    public Tweener SetEase(Ease ease) => this;

    internal IEnumerator rotate(Transform transform, Vector3 to, float duration) {
      var from = transform.localRotation.eulerAngles;
      for (var t = 0f; !killed; t += Time.deltaTime) {
        transform.localRotation = new Quaternion(Vector3.Lerp(from, to, duration <= 0 ? 1 : t / duration));
        if (t >= duration) yield break;
        yield return null;
      }
    }
  }

  public static class ShortcutExtensions {
    public static Tweener DOLocalRotate(this Transform transform, Vector3 endValue, float duration) {
      var tweener = new Tweener();
      Engine.runner.StartCoroutine(tweener.rotate(transform, endValue, duration));
      return tweener;
    }
  }
}
