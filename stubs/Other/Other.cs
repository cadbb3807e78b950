// Replacements for small outside libraries that no registry serves, written from their callers in
// this project: InControl's player actions (the host sets the device state), AdvancedInspector's
// attributes (editor-only, empty) and Smooth.Foundations' list pool.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InControl {
  public class PlayerAction {
    int changedFrame = -1;
    public float Value { get; private set; }
    public bool IsPressed => Value > 0.5f;
    public bool WasPressed => IsPressed && changedFrame == Time.frameCount;

    public void setValue(float value) {
      if (value > 0.5f != IsPressed) changedFrame = Time.frameCount + 1;
      Value = value;
    }
  }
}

namespace AdvancedInspector {
  public class AdvancedInspectorAttribute : Attribute { public AdvancedInspectorAttribute(bool expand) { } }
  public class TabAttribute : Attribute { public TabAttribute(object tab) { } }
  public class InspectAttribute : Attribute { }
  public class EnumAttribute : Attribute { public EnumAttribute(bool masked) { } }
  public class CreateDerivedAttribute : Attribute { }
}

namespace Smooth.Pools {
  public class ListPool<T> {
    public static readonly ListPool<T> Instance = new ListPool<T>();
    readonly Stack<List<T>> free = new Stack<List<T>>();
    public List<T> Borrow() => free.Count > 0 ? free.Pop() : new List<T>();

    public void Release(List<T> list) {
      list.Clear();
      free.Push(list);
    }
  }
}
