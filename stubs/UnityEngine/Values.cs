// Stand-in for the Unity engine (not rebuilt): value types, time, input and the application.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
  public record struct Vector2(float x, float y) {
    public static Vector2 zero => default;
    public float magnitude => MathF.Sqrt(x * x + y * y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
  }

  public record struct Vector3(float x, float y, float z) {
    public Vector3(float x, float y) : this(x, y, 0) { }
    public static Vector3 zero => default;
    public static Vector3 one => new Vector3(1, 1, 1);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0, 1);

    /// <summary>Critically damped spring towards the target, reaching it in about smoothTime.</summary>
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime) {
      if (smoothTime <= 0) { velocity = zero; return target; }
      var omega = 2f / smoothTime;
      var x = omega * Time.deltaTime;
      var exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
      var change = current - target;
      var temp = (velocity + change * omega) * Time.deltaTime;
      velocity = (velocity - temp * omega) * exp;
      return target + (change + temp) * exp;
    }
  }

  /// <summary>Rotation kept as its Euler angles; only rotations about one axis at a time are used.</summary>
  public record struct Quaternion(Vector3 eulerAngles) {
    public static Quaternion identity => default;
    public static Quaternion Euler(float x, float y, float z) => new Quaternion(new Vector3(x, y, z));
  }

  public static class Mathf {
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0, 1);
    public static int RoundToInt(float f) => (int) MathF.Round(f);
  }

  public static class Random {
    static readonly System.Random random = new System.Random();
    public static Vector3 onUnitSphere {
      get {
        var v = new Vector3((float) random.NextDouble() - .5f, (float) random.NextDouble() - .5f, (float) random.NextDouble() - .5f);
        return v.magnitude == 0 ? new Vector3(1, 0, 0) : v / v.magnitude;
      }
    }
  }

  public record struct Keyframe(float time, float value);

  /// <summary>Linear between its keys, flat outside them.</summary>
  public class AnimationCurve {
    readonly Keyframe[] keys;
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

    public float Evaluate(float t) {
      if (keys.Length == 0) return 0;
      if (t <= keys[0].time) return keys[0].value;
      for (var i = 1; i < keys.Length; i++) {
        if (t <= keys[i].time)
          return Mathf.Lerp(keys[i - 1].value, keys[i].value, (t - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
      }
      return keys[^1].value;
    }
  }

  public enum KeyCode { A, F, G }

  public static class Time {
    public const float frameSeconds = 1 / 60f;
    public static float time { get; private set; }
    public static float deltaTime => frameSeconds * timeScale;
    public static float unscaledDeltaTime => frameSeconds;
    public static float fixedDeltaTime => deltaTime;
    public static int frameCount { get; private set; }
    public static float realtimeSinceStartup { get; private set; }
    public static float timeScale = 1;

    internal static void advance() {
      frameCount++;
      time += deltaTime;
      realtimeSinceStartup += unscaledDeltaTime;
    }
  }

  /// <summary>The host fills these with the device state before a frame; keys count as down for one frame.</summary>
  public static class Input {
    public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
    public static readonly HashSet<int> mouseButtons = new HashSet<int>();
    public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    public static bool GetMouseButton(int button) => mouseButtons.Contains(button);
    internal static void endFrame() => keysDown.Clear();
  }

  public static class Application {
    public static bool isEditor;
  }
}
