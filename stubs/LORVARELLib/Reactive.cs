// Replacement for the maker's utility library (not served anywhere), written from its callers in
// this project: observables, subjects and reactive values.
using System;
using System.Collections.Generic;
using com.beltelor.LORVARELLib.dispose;
using com.beltelor.LORVARELLib.Functional;
using UnityEngine;

namespace com.beltelor.LORVARELLib.Reactive {
  public interface ISubscription : IDisposable { void unsubscribe(); }

  public class Subscription : ISubscription {
    Action onUnsubscribe;
    public Subscription(Action onUnsubscribe) { this.onUnsubscribe = onUnsubscribe; }
    public bool isSubscribed => onUnsubscribe != null;

    public void unsubscribe() {
      var a = onUnsubscribe;
      onUnsubscribe = null;
      a?.Invoke();
    }

    public void Dispose() => unsubscribe();
  }

  public class Observable<A> {
    readonly List<Act<A>> observers = new List<Act<A>>();

    public virtual ISubscription subscribe(Act<A> act) {
      observers.Add(act);
      return new Subscription(() => observers.Remove(act));
    }

    public ISubscription subscribe(IDisposableTracker tracker, Act<A> act) {
      var s = subscribe(act);
      tracker.track(s);
      return s;
    }

    /// <summary>Stops delivering once the game object is destroyed.</summary>
    public ISubscription subscribe(GameObject go, Act<A> act) {
      ISubscription s = null;
      s = subscribe(a => { if (go) act(a); else s?.unsubscribe(); });
      return s;
    }

    protected void emit(A a) { foreach (var o in observers.ToArray()) o(a); }
  }

  public class Subject<A> : Observable<A>, IObserver<A> {
    public void OnNext(A value) => emit(value);
    public void OnError(Exception error) { }
    public void OnCompleted() { }
  }

  public interface IRxVal<A> {
    A value { get; }
    ISubscription subscribe(Act<A> act);
  }

  public interface IRxRef<A> : IRxVal<A> { new A value { get; set; } }

  /// <summary>A value that tells its subscribers the current value at once and every change after.</summary>
  public class RxRef<A> : Observable<A>, IRxRef<A> {
    A _value;
    public RxRef(A value) { _value = value; }

    public A value {
      get => _value;
      set {
        if (EqualityComparer<A>.Default.Equals(_value, value)) return;
        _value = value;
        emit(value);
      }
    }

    public override ISubscription subscribe(Act<A> act) {
      act(_value);
      return base.subscribe(act);
    }
  }

  public static class RxRef {
    public static IRxRef<A> a<A>(A value) => new RxRef<A>(value);
  }

  public static class RxExts {
    public static void push<A>(this IObserver<A> observer, A a) => observer.OnNext(a);
    public static IRxVal<A> asVal<A>(this IRxRef<A> rx) => rx;

    public static IRxVal<B> map<A, B>(this IRxVal<A> rx, Func<A, B> f) {
      var mapped = new RxRef<B>(f(rx.value));
      rx.subscribe(a => mapped.value = f(a));
      return mapped;
    }

    /// <summary>Each value with the one before it; the first has none before it.</summary>
    public static Observable<B> changesOpt<A, B>(this IRxVal<A> rx, Func<Option<A>, A, B> f) {
      var changes = new Subject<B>();
      var last = Option<A>.None;
      rx.subscribe(a => {
        changes.push(f(last, a));
        last = a.some();
      });
      return changes;
    }
  }
}
