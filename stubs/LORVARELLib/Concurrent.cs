// Replacement for the maker's utility library (not served anywhere), written from its callers in
// this project: futures and frame-based asynchrony on the engine's coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Reactive;
using UnityEngine;

namespace com.beltelor.LORVARELLib.Concurrent {
  public class Future<A> {
    readonly List<Act<A>> callbacks = new List<Act<A>>();
    public Option<A> value { get; private set; }

    public void onComplete(Act<A> act) {
      if (value.isSome) act(value.__unsafeGetValue);
      else callbacks.Add(act);
    }

    protected void completeWith(A a) {
      if (value.isSome) throw new InvalidOperationException($"Future already completed with {value}");
      value = a.some();
      foreach (var act in callbacks.ToArray()) act(a);
      callbacks.Clear();
    }
  }

  public class Promise<A> : Future<A> {
    public void complete(A a) => completeWith(a);
  }

  public static class Future {
    public static Future<A> async<A>(out Promise<A> promise) => promise = new Promise<A>();
  }

  public static class ASync {
    public static void NextFrame(Action action) => Engine.runner.StartCoroutine(nextFrame(action));

    static IEnumerator nextFrame(Action action) {
      yield return null;
      action();
    }

    /// <summary>Now and every frame while it returns true, the object lives and it is subscribed.</summary>
    public static ISubscription EveryFrame(GameObject go, Func<bool> f) {
      var subscription = new Subscription(() => { });
      Engine.runner.StartCoroutine(everyFrame(go, f, subscription));
      return subscription;
    }

    static IEnumerator everyFrame(GameObject go, Func<bool> f, Subscription subscription) {
      while (subscription.isSubscribed && go && f()) yield return null;
    }

    public static void WithDelay(float seconds, Action action, MonoBehaviour behaviour) =>
      behaviour.StartCoroutine(withDelay(seconds, action));

    static IEnumerator withDelay(float seconds, Action action) {
      for (var t = 0f; t < seconds; t += Time.deltaTime) yield return null;
      action();
    }

    public static IEnumerator everyFrameEnumerator(Action action) {
      while (true) {
        action();
        yield return null;
      }
    }
  }
}
