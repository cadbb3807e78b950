using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Assets.Code.Models;
using Assets.Code.Screens.play;
using Assets.modules.module_sounds;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Reactive;
using com.beltelor.LORVARELLib.unity_serialization;
using UnityEngine;
using UnityEngine.Audio;

namespace Assets.Code.Screens.play {
  public class Level : MonoBehaviour {
    [Serializable]
    public class CameraScaleMode {
      public float backgroundScale = 1;
      /// <summary>
      /// resetValues puts the scale back to 1, the same as the default backgroundScale.
      /// </summary>
      public void apply(Camera camera, IRxRef<float> background) => background.value = backgroundScale;
      public static void resetValues(Camera camera, IRxRef<float> background) => background.value = 1;
    }

    [Serializable]
    public class TrackerBoundaries {
      public float xOffset, yMin, yMax, yOffset;
    }

    [Serializable] public class UnityOptionTrackerBoundaries : UnityOption<TrackerBoundaries> { }

    public WorldBindingLevelPart worldBindingLp;
    public CameraScaleMode cameraScaleMode;
    public bool useFinishDelay, playLevelFinishSound = true;
    public float finishDelaySeconds = 1, bottomLineY;
    public UnityOptionTrackerBoundaries cameraTracker;
    [SerializeField] Transform[] revivePoints;

    /// <summary>
    /// Always some, even with fewer than two points; CarPathProgressManager.ValidatedInput rejects
    /// those.
    /// </summary>
    public Option<ImmutableArray<Vector2>> getRevivePoints => revivePoints.Select(t => (Vector2) t.position).ToImmutableArray().some();
  }

  public class WorldBindingLevelPart : MonoBehaviour {
    [Serializable]
    public class SpriteSound<Sound> {
      public Sprite sprite;
      public Sound sound;
    }

    [Serializable] public class UnityOptionScreenDirtData : UnityOption<ScreenDirtData> { }

    public SoundInfo customCoinSound, startSound, finishSound, carShakeSound;
    public GameObject splashParticles;
    public AudioMixerGroup carAudioGroup;
    public SpriteSound<SoundInfo>[] hitSoundData;
    public SpriteSound<ContinuousSoundInfo>[] driveSoundData;
    public UnityOptionScreenDirtData screenDirtOpt;
    public bool useSoundEffectPlayerDistance;
    public AnimationCurve soundDistanceCurve;
    public float soundMaxDistance = 30;
  }

  public class WorldBinding : ScriptableObject {
    public enum CameraSpeedZoomMode { OnlyX, Magnitude }

    [Serializable]
    public class CarPhysics { public float maxSpeed = 20; }

    [Serializable]
    public class Achievement {
      public int level;
      public string name;
    }

    public float cameraFarClip = 1000, initialCameraZoom = -10, carZ, cameraSpeedZoom = 0.1f;
    public float cameraMoveChangeSpeed = 3, cameraZoomChangeSpeed = 1, sickCarSeconds = 3;
    public uint playerStartingHp;
    public PlayUI.PlayUI playUIPrefab;
    public Sprite playIcon;
    public UnityOptionGraphicStyle tricksGraphicStyleOpt = new UnityOptionGraphicStyle();
    public CameraSpeedZoomMode cameraSpeedZoomMode;
    public Vector3 cameraOffset;
    public bool enableCameraShake = true;
    [SerializeField] AudioMixerSnapshot _defaultAMSnapshot;
    public CarPhysics carPhysics = new CarPhysics();
    [SerializeField] Achievement[] achievements = new Achievement[0];

    /// <summary>
    /// None when no snapshot is assigned.
    /// </summary>
    public Option<AudioMixerSnapshot> defaultAMSnapshot => F.opt(_defaultAMSnapshot);
    /// <summary>
    /// Achievement levels are compared with the zero-based level index.
    /// </summary>
    public Achievement[] getAchievements(LevelId id) => achievements.Where(a => a.level == id.index).ToArray();
  }

  [Serializable] public class UnityOptionGraphicStyle : UnityOption<Sprite> { }

  public class CarPathProgressManager {
    public class ValidatedInput {
      public readonly ImmutableArray<Vector2> points;
      ValidatedInput(ImmutableArray<Vector2> points) { this.points = points; }

      public static Either<string, ValidatedInput> create(ImmutableArray<Vector2> points) {
        // A string converts to the error side of the Either.
        if (points.Length < 2) return $"Need at least 2 revive points, got {points.Length}";
        for (var i = 1; i < points.Length; i++) {
          // Points must rise strictly in x: (0,0),(10,0) passes, while equal x fails.
          if (points[i].x <= points[i - 1].x) return $"Revive point {points[i]} is not right of {points[i - 1]}";
        }
        return new ValidatedInput(points);
      }
    }

    readonly ValidatedInput input;
    public CarPathProgressManager(ValidatedInput input) { this.input = input; }

    /// <summary>The end of the segment that the car is on; past the last point, the last point.</summary>
    public Vector2 getClosestSegmentEnd(Vector2 position) => input.points.FirstOrDefault(p => p.x >= position.x, input.points.Last());
  }

  public static class WaterSplash {
    public static GameObject splashParticles;
    /// <summary>
    /// Static, so the last world to init sets the particles for everyone.
    /// </summary>
    public static void initWorld(GameObject splashParticles) => WaterSplash.splashParticles = splashParticles;
  }

  public class AchievementStar : MonoBehaviour { }
  public class SoundOnCarCollision : MonoBehaviour { public SoundInfo sound; }
  public class SpriteSoundReference : MonoBehaviour { public Sprite sprite; }

  /// <summary>Sprites that dirty the screen when the car hits them.</summary>
  public class ScreenDirtData : ScriptableObject {
    public Sprite[] dirtySprites = new Sprite[0];

    public class Init : IDisposable {
      readonly ISubscription subscription;
      public int dirt { get; private set; }

      public Init(ScreenDirtData data, BaseCar car) {
        subscription = car.collisions.subscribe(c => {
          var renderer = c.collider.GetComponent<SpriteRenderer>();
          // Each collision with a listed sprite adds one; `dirt` never goes down.
          if (renderer && data.dirtySprites.Contains(renderer.sprite)) dirt++;
        });
      }

      /// <summary>
      /// After Dispose the car's collisions are no longer counted.
      /// </summary>
      public void Dispose() => subscription.unsubscribe();
    }
  }
}

namespace Assets.Code.Utils {
  public static class Tags {
    public const string coin = "Coin";
  }

  public static class GeneratedBuildInfo {
    public const string emptyScene = "Empty";
  }
}

namespace Assets.Code.GamePlugins {
  public static class TestingShortcuts {
    public static bool enabled;
  }
}

namespace Code.LevelBlocks {
  /// <summary>One block of a block level: where it starts and ends, where the car spawns, and how
  /// far from its start height the death line lies.</summary>
  public class LevelBlockBinding : MonoBehaviour {
    public Transform startPos, endPos, spawnPos;
    public float deathOffset;

    public void activate() => gameObject.SetActive(true);

    public void destroyEnemyBikers() {
      var bikers = new List<BaseCar>();
      // Inactive children are included, since block scenes start inactive.
      gameObject.GetComponentsInChildren(true, bikers);
      foreach (var biker in bikers) Destroy(biker.gameObject);
    }
  }
}

namespace Assets.Code.Endless {
  /// <summary>Background pieces along a block level's path, made anew for each layout.</summary>
  public class BlockLevelBackgroundTerrains : MonoBehaviour {
    [SerializeField] GameObject terrainPrefab;
    readonly List<GameObject> pieces = new List<GameObject>();

    public void regenerateBackgrounds(List<Vector3> points, Vector3 spawnPosition) {
      // Old pieces go before new ones are made; Unity destroys them at the end of the frame.
      foreach (var piece in pieces) Destroy(piece);
      pieces.Clear();
      // One piece per point, parented here so the next call can remove them.
      foreach (var point in points) pieces.Add(Instantiate(terrainPrefab, point, Quaternion.identity, transform));
    }
  }
}
