// Stand-in for the Unity engine (not rebuilt): value types, time, input and the application.
using System;
using System.Collections.Generic;

namespace UnityEngine {
  public record struct Vector2(float x, float y) {
    public static Vector2 zero => default;
    public float magnitude => MathF.Sqrt(x * x + y * y);
    public override string ToString() => $"({x:F1}, {y:F1})";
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
    public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0, 1);

    /// <summary>Closes the gap at the speed that would take smoothTime.</summary>
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime) {
      velocity = smoothTime <= 0 ? zero : (target - current) / smoothTime;
      return smoothTime <= Time.deltaTime ? target : current + velocity * Time.deltaTime;
    }
  }

  /// <summary>Kept as its Euler angles.</summary>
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
        double z = random.NextDouble() * 2 - 1, angle = random.NextDouble() * 2 * Math.PI, r = Math.Sqrt(1 - z * z);
        return new Vector3((float) (r * Math.Cos(angle)), (float) (r * Math.Sin(angle)), (float) z);
      }
    }
  }

  /// <summary>A straight curve between two keys, flat outside them.</summary>
  public class AnimationCurve {
    float timeStart, valueStart, timeEnd, valueEnd;

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
      new AnimationCurve { timeStart = timeStart, valueStart = valueStart, timeEnd = timeEnd, valueEnd = valueEnd };

    public float Evaluate(float t) => Mathf.Lerp(valueStart, valueEnd, (t - timeStart) / (timeEnd - timeStart));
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

  /// <summary>The device state, set by the host; a key is down for one frame.</summary>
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
