// Stand-in for the Unity engine (not rebuilt): the built-in components that the game uses, a
// minimal 2D physics (bodies move by their velocity; contacts by circle overlap), sound that
// only records what played, UI and scenes registered by the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine {
  public enum TransparencySortMode { Default, Orthographic }
  public enum RigidbodyInterpolation2D { None, Interpolate }

  public class Camera : Behaviour {
    public TransparencySortMode transparencySortMode;
    public float farClipPlane = 1000;
    public static Camera main =>
      GameObject.all.Where(go => go.tag == "MainCamera" && go.live).Select(go => go.GetComponent<Camera>()).FirstOrDefault(c => c);
  }

  public class Rigidbody2D : Component {
    public Vector2 velocity;
    public RigidbodyInterpolation2D interpolation;
    public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
  }

  public class PhysicsMaterial2D : Object { public float bounciness; }

  /// <summary>A circle of the given radius around its object.</summary>
  public class Collider2D : Behaviour {
    public PhysicsMaterial2D sharedMaterial;
    public bool isTrigger;
    public float radius = 0.5f;
  }

  public record Collision2D(Collider2D collider, Rigidbody2D rigidbody, Vector2 relativeVelocity);

  static class Physics2D {
    static readonly HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

    /// <summary>Moves the bodies by their velocity, then tells them the contacts that start or end.</summary>
    internal static void step(List<Rigidbody2D> bodies) {
      foreach (var b in bodies) b.position += b.velocity * Time.fixedDeltaTime;
      var colliders = GameObject.all.Where(go => go.live)
        .SelectMany(go => go.components.OfType<Collider2D>()).Where(c => c.enabled).ToList();
      foreach (var body in bodies) {
        foreach (var own in body.gameObject.components.OfType<Collider2D>().Where(colliders.Contains)) {
          foreach (var other in colliders.Where(c => c.gameObject != body.gameObject)) {
            var near = ((Vector2) (own.transform.position - other.transform.position)).magnitude <= own.radius + other.radius;
            var key = (own, other);
            if (near == touching.Contains(key)) continue;
            if (near) touching.Add(key); else touching.Remove(key);
            var trigger = own.isTrigger || other.isTrigger;
            var otherBody = other.GetComponent<Rigidbody2D>();
            var message = (trigger ? "OnTrigger" : "OnCollision") + (near ? "Enter2D" : "Exit2D");
            object arg = trigger ? other : new Collision2D(other, otherBody, body.velocity - (otherBody == null ? Vector2.zero : otherBody.velocity));
            foreach (var b in body.gameObject.components.OfType<MonoBehaviour>().ToList()) Engine.call(b, message, arg);
          }
        }
      }
    }
  }

  public class Sprite : Object { }

  public class SpriteRenderer : Component {
    public Sprite sprite;
    public int sortingOrder;
  }

  public class AudioClip : Object { }

  /// <summary>Plays nothing: it keeps what would sound, so the host can read it.</summary>
  public class AudioSource : Behaviour {
    public static readonly List<(AudioClip clip, float volume)> oneShots = new List<(AudioClip, float)>();
    public AudioClip clip;
    public float volume = 1;
    public bool loop;
    public Audio.AudioMixerGroup outputAudioMixerGroup;
    public bool isPlaying { get; private set; }
    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
    public void PlayOneShot(AudioClip clip, float volumeScale) => oneShots.Add((clip, volumeScale * volume));
  }
}

namespace UnityEngine.Audio {
  public class AudioMixerGroup : Object { }

  public class AudioMixerSnapshot : Object {
    public static AudioMixerSnapshot current;
    public void TransitionTo(float seconds) => current = this;
  }
}

namespace UnityEngine.Events {
  public class UnityEvent {
    event Action listeners;
    public void AddListener(Action a) => listeners += a;
    public void Invoke() => listeners?.Invoke();
  }
}

namespace UnityEngine.UI {
  public class Text : Behaviour { public string text; }
  public class Image : Behaviour { public Sprite sprite; }
  public class Button : Behaviour { public readonly Events.UnityEvent onClick = new Events.UnityEvent(); }
}

namespace UnityEngine.SceneManagement {
  public enum LoadSceneMode { Single, Additive }

  /// <summary>The host registers a builder per scene path; loading the scene runs it.</summary>
  public class Scene {
    internal static Scene building;
    internal static readonly Scene dontDestroyOnLoad = new Scene("DontDestroyOnLoad") { isLoaded = true };
    public string path { get; }
    public string name => Path.GetFileNameWithoutExtension(path);
    public bool isLoaded { get; internal set; }
    internal Scene(string path) { this.path = path; }

    public GameObject[] GetRootGameObjects() =>
      GameObject.all.Where(go => go.scene == this && go.transform.parent == null).ToArray();
  }

  public static class SceneManager {
    static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
    static readonly List<Scene> loaded = new List<Scene>();

    public static void register(string path, Action build) => builders[path] = build;

    public static int sceneCount => loaded.Count;
    public static Scene GetSceneAt(int index) => loaded[index];
    public static Scene GetActiveScene() => loaded.FirstOrDefault();
    public static Scene GetSceneByPath(string path) => loaded.FirstOrDefault(s => s.path == path);

    public static void LoadScene(string nameOrPath, LoadSceneMode mode = LoadSceneMode.Single) {
      var path = builders.Keys.First(p => p == nameOrPath || Path.GetFileNameWithoutExtension(p) == nameOrPath);
      if (mode == LoadSceneMode.Single) {
        foreach (var go in GameObject.all.Where(go => loaded.Contains(go.sceneOf)).ToList()) Object.Destroy(go);
        foreach (var s in loaded) s.isLoaded = false;
        loaded.Clear();
      }
      var scene = new Scene(path) { isLoaded = true };
      loaded.Add(scene);
      Scene.building = scene;
      try { builders[path](); }
      finally { Scene.building = null; }
    }
  }
}
