/*
 * Defines serializable events that are held in arrays and fired with invoke. Invoking a concrete
 * event pushes the event itself to its type's onEvent_ subject, so listeners subscribe per type
 * and read fields such as a chase's target, duration and zoom.
 */
using System;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Reactive;
using UnityEngine;

namespace Assets.modules.code_events.Events {
  [Serializable]
  public abstract class CodeEvent {
    public static readonly CodeEvent[] empty = new CodeEvent[0];
    public abstract void invoke();
  }

  public static class CodeEventExts {
    public static bool isSet(this CodeEvent[] events) => events.Length > 0;

    public static void invoke(this CodeEvent[] events) {
      foreach (var e in events) e.invoke();
    }
  }

  /// <summary>A code event that tells its listeners, through onEvent_, that it was invoked.</summary>
  [Serializable]
  public abstract class CodeEvent<A> : CodeEvent where A : CodeEvent<A> {
    /// <summary>
    /// A static field in a generic class, so each event type gets its own subject, shared by all of
    /// its instances.
    /// </summary>
    public static readonly Subject<A> onEvent_ = new Subject<A>();
    public override void invoke() => onEvent_.push((A) this);
  }

  [Serializable]
  public class CameraChaseEvent : CodeEvent<CameraChaseEvent> {
    [SerializeField] Transform target;
    public float duration, zoom;
    public Either<Transform, Vector3> transformToChase => target;
  }

  [Serializable]
  public class CameraResetChaseEvent : CodeEvent<CameraResetChaseEvent> {
    public float duration;
  }

  [Serializable]
  public class MoveCameraOffsetOverTime : CodeEvent<MoveCameraOffsetOverTime> {
    public Vector3 offset;
    public float duration;
  }
}
