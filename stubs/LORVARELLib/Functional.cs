// Replacement for the maker's utility library (not served anywhere), written from its callers in
// this project: optional values, either, tuples.
using System;
using System.Collections.Generic;

namespace com.beltelor.LORVARELLib.Functional {
  public delegate void Act<in A>(A a);

  public struct Unit { public static readonly Unit instance = default; }

  public readonly struct Option<A> {
    public static readonly Option<A> None = default;
    readonly A value;
    public readonly bool isSome;

    public Option(A value) { this.value = value; isSome = true; }

    public bool isNone => !isSome;
    public A __unsafeGetValue => value;
    public A @get => isSome ? value : throw new InvalidOperationException("Option is None");
    public Option<A> none => None;

    public IEnumerator<A> GetEnumerator() { if (isSome) yield return value; }
    public Option<B> map<B>(Func<A, B> f) => isSome ? new Option<B>(f(value)) : Option<B>.None;
    public Option<B> flatMap<B>(Func<A, Option<B>> f) => isSome ? f(value) : Option<B>.None;
    public B fold<B>(B ifNone, Func<A, B> ifSome) => isSome ? ifSome(value) : ifNone;
    public B fold<B>(Func<B> ifNone, Func<A, B> ifSome) => isSome ? ifSome(value) : ifNone();
    public void voidFold(Action ifNone, Action<A> ifSome) { if (isSome) ifSome(value); else ifNone(); }
    public void voidForeach(Action<A> f) { if (isSome) f(value); }
    public Option<A> filter(Func<A, bool> predicate) => isSome && predicate(value) ? this : None;
    public Option<A> filter(bool keep) => keep ? this : None;
    public Option<Tpl<A, B>> zip<B>(Option<B> other) => isSome && other.isSome ? F.some(F.t(value, other.value)) : Option<Tpl<A, B>>.None;
    public A getOrElse(A orElse) => isSome ? value : orElse;
    public Option<A> tap(Action<A> f) { if (isSome) f(value); return this; }
    public override string ToString() => isSome ? $"Some({value})" : "None";
  }

  public readonly struct Either<A, B> {
    readonly A left;
    readonly B right;
    public readonly bool isLeft;

    public Either(A left) { this.left = left; right = default; isLeft = true; }
    public Either(B right) { left = default; this.right = right; isLeft = false; }

    public A __unsafeGetLeft => left;
    public B __unsafeGetRight => right;
    public C match<C>(Func<A, C> onLeft, Func<B, C> onRight) => isLeft ? onLeft(left) : onRight(right);
    public static implicit operator Either<A, B>(A a) => new Either<A, B>(a);
    public static implicit operator Either<A, B>(B b) => new Either<A, B>(b);
  }

  public record Tpl<A, B>(A _1, B _2);
  public record Tpl<A, B, C>(A _1, B _2, C _3);

  public static class F {
    public static Option<A> none<A>() => Option<A>.None;
    public static Option<A> some<A>(A a) => new Option<A>(a);
    public static Option<A> opt<A>(A a) where A : class => a == null ? Option<A>.None : new Option<A>(a);
    public static Tpl<A, B> t<A, B>(A a, B b) => new Tpl<A, B>(a, b);
    public static Tpl<A, B, C> t<A, B, C>(A a, B b, C c) => new Tpl<A, B, C>(a, b, c);
    public static A throws<A>(Exception e) => throw e;
  }

  public static class OptionExts {
    public static Option<A> some<A>(this A a) => new Option<A>(a);
  }
}
