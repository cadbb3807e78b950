using System;
using System.Collections.Generic;
using Assets.Code.Cars.Customizable;
using Assets.Code.Models;
using Assets.Code.Screens;
using Assets.Code.Screens.play;
using com.beltelor.LORVARELLib.Extensions;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Reactive;
using UnityEngine;
using UnityEngine.Audio;

namespace Assets.Code.Screens.play {
  public class BaseCar : MonoBehaviour {
    public enum DriveMode { Nothing, AccelerateForward, AccelerateBackward }

    /// <summary>What a level hands the car for its looks; kept.</summary>
    public class CarLevelInitData { }

    public record CarInitData(CarLevelInitData data, AudioMixerGroup audioGroup, CarMaterialFactory materials);
    public record Health(IRxRef<uint> currentHealth);
    public record PlayerCar(SpriteRenderer[] sprites, CarAudioPlayer carAudioPlayer);

    public record CarAudioPlayer(AudioSource engine) {
      public void everyFrame(bool makeSound) {
        // Play only when not playing, so the sound is not restarted every frame.
        if (makeSound && !engine.isPlaying) engine.Play();
        if (!makeSound) engine.Stop();
      }
    }

    public Rigidbody2D body;
    [SerializeField] float maxSpeed = 20, acceleration = 2, tiltSpeed = 180;
    [SerializeField] AudioSource engineSound;
    public bool canRevive = true;
    [NonSerialized] public bool lost;

    public Option<Health> healthOpt { get; private set; }
    public Option<PlayerCar> maybePlayerCar { get; private set; }
    public DriveMode driveModeForSounds { get; private set; }
    public readonly Subject<Unit> finishTrigger = new Subject<Unit>(), onFixedUpdate = new Subject<Unit>();
    public readonly Subject<Collider2D> carTrigger = new Subject<Collider2D>();
    public readonly Subject<Collision2D> collisions = new Subject<Collision2D>();

    public void init(bool playerControlled, uint startingHp, Option<CarInitData> initData, LevelId levelId) {
      // A starting HP of 0 means the car has no health at all, not zero health.
      healthOpt = startingHp > 0 ? new Health(RxRef.a(startingHp)).some() : Option<Health>.None;
      if (playerControlled) {
        var sprites = new List<SpriteRenderer>();
        // Only active sprites are collected.
        gameObject.GetComponentsInChildren(false, sprites);
        maybePlayerCar = new PlayerCar(sprites.ToArray(), new CarAudioPlayer(engineSound)).some();
      }
      // With no init data, the engine keeps its mixer group.
      foreach (var data in initData) engineSound.outputAudioMixerGroup = data.audioGroup;
    }

    /// <summary>Touching the level's "Finish" finishes; any other trigger is the car's.</summary>
    public void OnTriggerEnter2D(Collider2D other) {
      if (other.CompareTag("Finish")) finishTrigger.push(Unit.instance);
      else carTrigger.push(other);
    }

    public virtual void OnCollisionEnter2D(Collision2D collision) => collisions.push(collision);
    public void FixedUpdate() => onFixedUpdate.push(Unit.instance);
    /// <summary>
    /// The ratio uses full velocity, including y, and can exceed 1: 30 at a max of 20 gives 1.5.
    /// </summary>
    public float getCurrentSpeedRatio() => body.velocity.magnitude / maxSpeed;

    /// <summary>Speeds up towards the top speed in the driven direction, else slows; tilt turns the car.</summary>
    public virtual void updatePhysics(DriveMode mode, float tilt) {
      driveModeForSounds = mode;
      var target = mode == DriveMode.AccelerateForward ? maxSpeed : mode == DriveMode.AccelerateBackward ? -maxSpeed : 0;
      // Only x is steered and y is kept for gravity; with acceleration 2 and a 0.02 step, each
      // step closes 4% of the gap to the target.
      body.velocity = new Vector2(Mathf.Lerp(body.velocity.x, target, acceleration * Time.fixedDeltaTime), body.velocity.y);
      var angle = body.transform.rotation.eulerAngles.z + tilt * tiltSpeed * Time.fixedDeltaTime;
      // Adding 360 before the modulo keeps the angle in [0, 360): 1.6 minus a 3.6 turn gives 358.
      body.transform.rotation = Quaternion.Euler(0, 0, (angle + 360) % 360);
    }

    public void resetState() {
      // Rotation and angular velocity are not reset.
      lost = false;
      body.velocity = Vector2.zero;
    }
  }

  public class BaseCarWithWheels : BaseCar {
    public bool wheelPositionsLocked;
    /// <summary>The sprite that the wheels touch, none once they leave it.</summary>
    public readonly Subject<Option<Sprite>> wheelTouch = new Subject<Option<Sprite>>();

    public override void OnCollisionEnter2D(Collision2D collision) {
      base.OnCollisionEnter2D(collision);
      // A collider without a SpriteRenderer pushes none.
      wheelTouch.push(collision.collider.GetComponent<SpriteRenderer>().opt().map(r => r.sprite));
    }

    /// <summary>
    /// Any ended contact pushes none, even while another contact remains.
    /// </summary>
    public void OnCollisionExit2D(Collision2D collision) => wheelTouch.push(Option<Sprite>.None);
  }

  public class CarProjectileBinding : MonoBehaviour { }

  /// <summary>A car upside down for longer than the world allows is lost.</summary>
  public struct SickCarStateMachine {
    float upsideDownSeconds;

    public static void run(ref SickCarStateMachine state, BaseCar car, WorldBinding world) {
      var angle = car.body.transform.rotation.eulerAngles.z;
      // Upside down means z strictly between 90 and 270; any other angle resets the count to 0.
      state.upsideDownSeconds = angle > 90 && angle < 270 ? state.upsideDownSeconds + Time.deltaTime : 0;
      // `lost` is only ever set here; BaseCar.resetState clears it.
      if (state.upsideDownSeconds > world.sickCarSeconds) car.lost = true;
    }
  }
}

namespace Assets.Code.Advanced {
  /// <summary>A car whose driving starts with the player's first drive while the level is played.</summary>
  public class AdvancedCar : BaseCarWithWheels {
    public record CompletedData(bool startedDriving);

    IRxVal<PlayScreen.PlayState> playState;
    public bool startedDriving { get; private set; }

    public void initAdvanced(IRxVal<PlayScreen.PlayState> playState) => this.playState = playState;

    public override void updatePhysics(DriveMode mode, float tilt) {
      base.updatePhysics(mode, tilt);
      // Once true, it stays true.
      startedDriving |= mode != DriveMode.Nothing && playState.value == PlayScreen.PlayState.PLAYING;
    }

    public CompletedData toLevelCompletedData() => new CompletedData(startedDriving);
  }
}

namespace Assets.Code.Cars.Customizable {
  public class CarMaterialFactory { }
}

namespace Assets.Code.Cars.events {
  public interface IOnCarRevive { void onRevive(); }

  /// <summary>The cargo is lost once it is farther from the car than maxDistance; a revive puts it back.</summary>
  public class CargoDeliveryChecker : MonoBehaviour, IOnCarRevive {
    [SerializeField] Transform cargo;
    [SerializeField] float maxDistance = 2;
    public float coinMultiplierOnFailure = 0.5f;
    Vector3 cargoStart;

    /// <summary>
    /// The cargo's start is taken in local space, so a revive puts it back relative to its parent.
    /// </summary>
    public void Start() => cargoStart = cargo.localPosition;
    /// <summary>
    /// The distance is measured in world space, and exactly maxDistance still counts as carried.
    /// </summary>
    public bool hasCargo => (cargo.position - transform.position).magnitude <= maxDistance;
    public void onRevive() => cargo.localPosition = cargoStart;
  }
}
