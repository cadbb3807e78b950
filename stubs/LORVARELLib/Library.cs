// Replacement for the maker's utility library (not served anywhere), written from its callers in
// this project: disposal, data, extensions, logging, the debug console, serialization helpers,
// time scale and tweens.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Reactive;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace com.beltelor.LORVARELLib.dispose {
  public interface IDisposableTracker { void track(IDisposable disposable); }

  public class DisposableTracker : IDisposableTracker, IDisposable {
    readonly List<IDisposable> tracked = new List<IDisposable>();
    public void track(IDisposable disposable) => tracked.Add(disposable);

    public void Dispose() {
      var all = tracked.ToArray();
      tracked.Clear();
      foreach (var d in all) d.Dispose();
    }
  }
}

namespace com.beltelor.LORVARELLib.Data {
  public record struct Point2D(int x, int y);

  public sealed class UnityRef<A> : IDisposable where A : Object {
    public A reference { get; private set; }
    public UnityRef(A reference) { this.reference = reference; }
    public void Dispose() => reference = null;
  }

  public static class UnityRef {
    public static UnityRef<A> a<A>(A reference) where A : Object => new UnityRef<A>(reference);
  }

  [Serializable]
  public class TagPrefab<A> where A : Object { public A prefab; }

  public class ActiveInstanceTracker<A> : IEnumerable<A> {
    readonly List<A> active = new List<A>();
    public void onEnable(A a) => active.Add(a);
    public void onDisable(A a) => active.Remove(a);
    public IEnumerator<A> GetEnumerator() => active.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}

namespace com.beltelor.LORVARELLib.Extensions {
  public static class Exts {
    public static Option<A> opt<A>(this A a) where A : Object => a ? F.some(a) : Option<A>.None;

    public static A clone<A>(this A a, Transform parent = null) where A : Object =>
      parent == null ? Object.Instantiate(a) : Object.Instantiate(a, parent);

    public static Vector3 with3(this Vector3 v, float? x = null, float? y = null, float? z = null) =>
      new Vector3(x ?? v.x, y ?? v.y, z ?? v.z);

    public static Vector3 withZ(this Vector3 v, float z) => v.with3(z: z);

    public static IEnumerable<A> findObjectsOfTypeAll<A>(this Scene scene) => scene.GetRootGameObjects().SelectMany(go => {
      var found = new List<A>();
      go.GetComponentsInChildren(true, found);
      return found;
    });

    public static Option<B> collectFirst<A, B>(this IEnumerable<A> seq, Func<A, Option<B>> f) {
      foreach (var a in seq) {
        var b = f(a);
        if (b.isSome) return b;
      }
      return Option<B>.None;
    }

    public static IEnumerable<A> Concat<A>(this IEnumerable<A> seq, A last) => Enumerable.Concat(seq, new[] { last });

    public static Option<V> get<K, V>(this IDictionary<K, V> dict, K key) =>
      dict.TryGetValue(key, out var v) ? F.some(v) : Option<V>.None;

    public static bool contains<A>(this A flags, A flag) where A : Enum => flags.HasFlag(flag);

    public static ISubscription subscribe<A>(this GameObject go, Observable<A> observable, Act<A> act) =>
      observable.subscribe(go, act);

    public static void subscribe(this UnityEvent evt, GameObject go, Act<Unit> act) =>
      evt.AddListener(() => { if (go) act(Unit.instance); });
  }
}

namespace com.beltelor.LORVARELLib.Logger {
  public class Log {
    public static readonly Log d = new Log();
    public void error(string message) => Console.Error.WriteLine($"[error] {message}");
    public void error(Exception e) => error(e.Message);
    public void debug(string message) => Console.WriteLine($"[debug] {message}");
  }
}

namespace com.beltelor.LORVARELLib.Components.Interfaces {
  public interface IMB_Update { void Update(); }
  public interface IMB_FixedUpdate { void FixedUpdate(); }
  public interface IMB_OnEnable { void OnEnable(); }
  public interface IMB_OnDisable { void OnDisable(); }
}

namespace com.beltelor.LORVARELLib.Components.DebugConsole {
  /// <summary>Commands registered by name under a prefix; a user shows the console and runs one.</summary>
  public class DConsole {
    public static readonly DConsole instance = new DConsole();
    public event Act<DConsole> onShow;
    readonly Dictionary<string, Action> commands = new Dictionary<string, Action>();

    public void show() => onShow?.Invoke(this);
    public void run(string prefix, string name) => commands[$"{prefix}/{name}"]();
    public Registrar registrarFor(string prefix) => new Registrar(this, prefix);

    public record Registrar(DConsole console, string prefix) {
      public ISubscription register(string name, Action action) {
        var key = $"{prefix}/{name}";
        console.commands[key] = action;
        return new Subscription(() => console.commands.Remove(key));
      }
    }
  }
}

namespace com.beltelor.LORVARELLib.validations {
  [AttributeUsage(AttributeTargets.Field)] public class NonEmptyAttribute : Attribute { }
}

namespace com.beltelor.LORVARELLib.unity_serialization {
  [Serializable]
  public abstract class UnityOption<A> {
    [SerializeField] bool isSome;
    [SerializeField] A _value;
    public Option<A> value => isSome ? F.some(_value) : Option<A>.None;
  }
}

namespace com.beltelor.LORVARELLib.Utilities {
  public class TimeScaleMultiplier {
    static readonly List<TimeScaleMultiplier> activeOnes = new List<TimeScaleMultiplier>();
    readonly float multiplier;
    TimeScaleMultiplier(float multiplier) { this.multiplier = multiplier; }
    public static TimeScaleMultiplier a(float multiplier) => new TimeScaleMultiplier(multiplier);

    public bool active {
      get => activeOnes.Contains(this);
      set {
        activeOnes.Remove(this);
        if (value) activeOnes.Add(this);
        Time.timeScale = activeOnes.Aggregate(1f, (scale, m) => scale * m.multiplier);
      }
    }
  }

  public static class MathUtils {
    public static float remap(float value, float fromMin, float fromMax, float toMin, float toMax) =>
      toMin + (value - fromMin) / (fromMax - fromMin) * (toMax - toMin);
  }
}

namespace com.beltelor.LORVARELLib.Tween.fun_tween {
  public delegate float Ease(float t);

  public static class Eases {
    public static readonly Ease linear = t => t;
  }

  public record Tween(Transform transform, Vector3 from, Vector3 to, Ease ease, float duration) {
    internal void apply(float progress) => transform.position = Vector3.Lerp(from, to, ease(progress));
  }

  public class TweenManager {
    readonly Tween tween;
    bool playing;
    public TweenManager(Tween tween) { this.tween = tween; }

    public TweenManager play() {
      playing = true;
      Engine.runner.StartCoroutine(run());
      return this;
    }

    public void stop() => playing = false;

    IEnumerator run() {
      for (var t = 0f; playing; t += Time.deltaTime) {
        tween.apply(tween.duration <= 0 ? 1 : Mathf.Clamp(t / tween.duration, 0, 1));
        if (t >= tween.duration) yield break;
        yield return null;
      }
    }
  }

  public static class TweenExts {
    public static Tween tweenPosition(this Transform transform, Vector3 from, Vector3 to, Ease ease, float duration) =>
      new Tween(transform, from, to, ease, duration);

    public static TweenManager managed(this Tween tween) => new TweenManager(tween);
  }
}
