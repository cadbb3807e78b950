/*
 * Runs one level of play. PlayScreen is the scene component that raises Update and FixedUpdate as
 * events, Init holds the cameras, coin model and revive popup reused across levels, and LevelInit
 * builds and drives a single run. LevelInit's constructor finds the level, stitches block scenes
 * together when block data is given, spawns the car, builds the matching play UI and wires
 * triggers and sounds, then publishes itself through the static reactive slot. Each frame it feeds
 * UI input to the car, tracks distance and shake, and moves the camera. A fall or lost car leads
 * to the revive popup or a loss, and finishing, losing or a debug console action completes the
 * finished future with LevelCompletedData.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Assets.Code.Advanced;
using Assets.Code.Cars.Customizable;
using Assets.Code.Cars.events;
using Assets.Code.Endless;
using Assets.Code.GamePlugins;
using Assets.Code.Models;
using Assets.Code.Screens.Bindings;
using Assets.Code.Screens.enums;
using Assets.Code.Screens.Events;
using Assets.Code.Screens.play;
using Assets.Code.Utils;
using Assets.modules.camera_chase;
using Assets.modules.code_events.Events;
using Assets.modules.module_sounds;
using Assets.modules.screen_controller;
using Code.LevelBlocks;
using com.beltelor.LORVARELGame.AdNetworks;
using com.beltelor.LORVARELGame.Components.Controller;
using com.beltelor.LORVARELLib.Components.DebugConsole;
using com.beltelor.LORVARELLib.Components.Interfaces;
using com.beltelor.LORVARELLib.Concurrent;
using com.beltelor.LORVARELLib.Data;
using com.beltelor.LORVARELLib.dispose;
using com.beltelor.LORVARELLib.Extensions;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Logger;
using com.beltelor.LORVARELLib.Reactive;
using com.beltelor.LORVARELLib.unity_serialization;
using com.beltelor.LORVARELLib.Utilities;
using DG.Tweening;
using InControl;
using JetBrains.Annotations;
using unity_setting_handles;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Assets.Code.Screens {
/// <summary>
/// Scene component holding the serialized UI parents and tuning values; it forwards Unity's Update
/// and FixedUpdate to whatever LevelInit has subscribed, so per-frame level logic runs only while a
/// LevelInit is attached.
/// </summary>
public class PlayScreen : ScreenBehaviour, IMB_Update, IMB_FixedUpdate {
  /// <summary>
  /// Selects which counter getCollectable hands out.
  /// </summary>
  public enum Collectible : byte { HEALTH, AMMO, COINS }
  /// <summary>
  /// Flow used below: PLAYING goes to FINISHED on the finish trigger and then WON after the delay;
  /// PLAYING goes to REVIVING on death, then back to PLAYING on a revive or to LOST.
  /// </summary>
  public enum PlayState : byte { PLAYING, FINISHED, LOST, WON, REVIVING }

  /// <summary>
  /// Radius of the random offset added to the camera each frame while the automatic shake is
  /// running.
  /// </summary>
  [SerializeField] float cameraShakeMagnitude = 0.2f;
  /// <summary>
  /// Change in car velocity between two fixed steps above which a half-second shake starts.
  /// </summary>
  [SerializeField] float cameraShakeThreshold = 10f;

  #region Unity shit
  /// <summary>
  /// Fallback coin sound, used when the level part has no customCoinSound.
  /// </summary>
  [SerializeField] Audio coinAudio;
  /// <summary>
  /// Shows metres driven; activated only in the editor.
  /// </summary>
  [SerializeField] [NotNull] Text distanceText;
  [SerializeField] [NotNull] Transform playUIParent;
  [SerializeField] [NotNull] Transform reviveParent;
  #endregion

  /// <summary>
  /// Holds the live LevelInit: set to Some at the end of its constructor and back to None by its
  /// teardown subscription.
  /// </summary>
  static readonly IRxRef<Option<Init.LevelInit>> _instance = RxRef.a(F.none<Init.LevelInit>());
  public static IRxVal<Option<Init.LevelInit>> rxInstance => _instance;
  public static Option<Init.LevelInit> instance => rxInstance.value;
  /// <summary>
  /// Follows rxInstance, so it yields the car of whichever level is current, or None between
  /// levels.
  /// </summary>
  public static IRxVal<Option<BaseCar>> rxCarInstance { get; } = rxInstance.map(psOpt => psOpt.map(ps => ps.car));
  public static Option<BaseCar> carInstance => rxCarInstance.value;
  /// <summary>
  /// Callbacks waiting for the next LevelInit; invoked once at the end of that constructor and then
  /// cleared.
  /// </summary>
  static event Act<Init.LevelInit> _onPlayScreenInitialized;

  /// <summary>
  /// If a level is already running the callback runs at once and is not queued; otherwise it waits
  /// for the next LevelInit and fires only that one time.
  /// </summary>
  public static void onPlayScreenInitialized(Act<Init.LevelInit> callback) {
    foreach (var levelInit in instance) {
      callback(levelInit);
      return;
    }
    _onPlayScreenInitialized += callback;
  }

  /// <summary>
  /// LevelInit adds its handlers to these events in its constructor and removes them in its
  /// teardown.
  /// </summary>
  event Action onFixedUpdate;
  public void FixedUpdate() => onFixedUpdate?.Invoke();

  event Action onUpdate;
  public void Update() => onUpdate?.Invoke();

  /// <summary>
  /// Screen object kept across levels: it owns the cameras, optional coin model and the revive
  /// popup, and is not recorded in history, has no back button and uses no background.
  /// </summary>
  public class Init : DefaultScreen {
    readonly PlayScreen backing;
    readonly Option<RevivePopupBinding.Init> revivePopupOpt;
    readonly Camera camera;
    readonly Option<GameCoinsModel> coinsModelOpt;
    readonly CarMaterialFactory carMaterialFactory;
    readonly Camera canvasCamera;
    public override bool useBackground => false;
    public override bool recordInHistory => false;
    public override bool backButtonEnabled => false;
    public override GameObject gameObject => backing.gameObject;

    /// <summary>
    /// Clones the revive popup once under reviveParent and hides it; every later death reuses this
    /// instance. Also sets the main camera to orthographic transparency sorting.
    /// </summary>
    public Init(
      Camera camera, PlayScreen backing, Option<TagPrefab<RevivePopupBinding>> revivePrefab, Future<LORVARELAds> ads,
      Option<GameCoinsModel> coinsModelOpt, CarMaterialFactory carMaterialFactory, Camera canvasCamera
    ) : base(ScreensEnum.Play, null) {
      this.camera = camera;
      this.canvasCamera = canvasCamera;
      this.backing = backing;
      this.coinsModelOpt = coinsModelOpt;
      this.carMaterialFactory = carMaterialFactory;
      revivePopupOpt = revivePrefab.map(prefab => {
        var popup = new RevivePopupBinding.Init(prefab.prefab.clone(parent: backing.reviveParent), ads);
        popup.setActive(false);
        return popup;
      });
      camera.transparencySortMode = TransparencySortMode.Orthographic;
    }

    /// <summary>
    /// One level run. Everything it registers is put into tracker, so Dispose unhooks events,
    /// restores the sound volume function, destroys the play UI, loads the empty scene and clears
    /// the static instance.
    /// </summary>
    public sealed class LevelInit : ForwardedScreen<Init>, IDisposable {
      // static world stuff
      #region World data         
      public readonly BaseCar car;
      /// <summary>
      /// Frame count and real time at start; levelEnded divides the frames elapsed by real seconds
      /// elapsed to get the average FPS.
      /// </summary>
      readonly int startFrame;
      readonly float realStartTime;
      /// <summary>
      /// Seconds between touching the finish and the WON state.
      /// </summary>
      readonly float finishDelaySeconds;
      public void Dispose() => tracker.Dispose();

      readonly DisposableTracker tracker = new DisposableTracker();
      readonly UnityRef<Level> level;
      readonly UnityRef<WorldBindingLevelPart> worldLp;
      /// <summary>
      /// While its state is NONE the camera follows the car; otherwise it supplies the chase
      /// position.
      /// </summary>
      readonly CameraChaseController chaseController = new CameraChaseController();
      public readonly PlayUI.PlayUI.Init playUIInit;
      /// <summary>
      /// Keys are sprite instance IDs from the world's hit sound data; a later entry with the same
      /// sprite overwrites an earlier one.
      /// </summary>
      readonly Dictionary<int, SoundInfo> collisionSounds;
      readonly WorldBinding world;

      /// <summary>
      /// Multiplier of 0 switched on while the revive popup is open, which is why onUpdate uses
      /// unscaled delta time while REVIVING.
      /// </summary>
      readonly TimeScaleMultiplier stopTimeRevive = TimeScaleMultiplier.a(0f);

      readonly RxRef<PlayState> _playState = new RxRef<PlayState>(PlayState.PLAYING);
      /// <summary>
      /// Completed by levelEnded or by the debug console's testFinishedAct; finished is its read
      /// side.
      /// </summary>
      readonly Promise<LevelCompletedData> _finished;
      public readonly Future<LevelCompletedData> finished;

      /// <summary>
      /// Control switches read each fixed step in onFixedUpdate and also handed to the play UI.
      /// </summary>
      readonly IRxRef<bool> _goEnabled = RxRef.a(true);
      readonly IRxRef<bool> _tiltEnabled = RxRef.a(true);
      readonly IRxRef<bool> _actionsEnabled = RxRef.a(true);
      readonly IRxRef<int> _achievementStars = RxRef.a(0);
      /// <summary>
      /// Set by the RC UI when a race ends, reported in LevelCompletedData and cleared again in
      /// levelEnded.
      /// </summary>
      Option<FinishPlace> finishedPlace = F.none<FinishPlace>();
      Option<Tweener> currentRotationAnim = Option<Tweener>.None;
      readonly Option<BaseCarWithWheels> baseCarWithWheels = Option<BaseCarWithWheels>.None;

      /// <summary>
      /// Live pickup counters; each increase of coinsCollected is also added to the GameCoinsModel
      /// when one is present.
      /// </summary>
      readonly IRxRef<uint> healthCollected = RxRef.a(0u);
      readonly IRxRef<uint> ammoCollected = RxRef.a(0u);
      readonly IRxRef<uint> coinsCollected = RxRef.a(0u);
      #endregion

      // orintation data
      #region Orientation data
      int pauseShake;
      #endregion

      // backing world stuff (update on frame)
      #region Backing world data (ever changing)
      public bool moveCamera = true;
      /// <summary>
      /// When Some, these override the computed zoom and the world's zoom and move speeds; onDeath
      /// clears all three.
      /// </summary>
      public Option<float> customCameraZoom = F.none<float>();
      public Option<float> customCameraZoomSpeed = F.none<float>();
      public Option<float> customCameraMoveSpeed = F.none<float>();
      /// <summary>
      /// Target for the SmoothDamp in onUpdate, with duration as the smoothing time; set by
      /// MoveCameraOffsetOverTime events.
      /// </summary>
      CameraOffsetData customCameraOffset = new CameraOffsetData(Vector3.zero, 0);

      /// <summary>
      /// Passed to the level's camera scale mode at start and reset in onLeave.
      /// </summary>
      readonly IRxRef<float> _cameraBackgroundScale;
      float shakeSeconds;

      /// <summary>
      /// levelPlayTime is currentTime minus startedDrivingTime. For an AdvancedCar the start keeps
      /// moving to now until the car has started driving, and currentTime stops advancing once the
      /// state leaves PLAYING: starting to drive at 3 s and finishing at 45 s gives 42 s.
      /// </summary>
      float startedDrivingTime;
      float currentTime;

      /// <summary>
      /// Path length driven, summed per fixed step and reset to 0 after each levelEnded.
      /// </summary>
      float distance;
      Vector2 prevVelocity;
      Vector3 carLastPos;

      /// <summary>
      /// currentCameraPos is the smoothed camera base; currentCameraOffset eases toward
      /// customCameraOffset, with cameraOffsetVelocity as SmoothDamp's state.
      /// </summary>
      Vector3 currentCameraPos, currentCameraOffset, cameraOffsetVelocity;

      /// <summary>
      /// Toggled by the A testing shortcut; when on, the car accelerates forward regardless of UI
      /// input.
      /// </summary>
      bool autoMovementOn;
      SickCarStateMachine sickCarStateMachine;
      /// <summary>
      /// None when no revive points came with the level or they failed validation; onDeath then
      /// loses straight away.
      /// </summary>
      readonly Option<CarPathProgressManager> revivePointsManagerOpt;
      /// <summary>
      /// Extra shake that outside code can start; it counts down with the same delta time as the
      /// automatic shake.
      /// </summary>
      public float customShakeSeconds;
      public float customShakeMagnitude;
      #endregion

      /// <summary>
      /// The camera base never goes below bottomLineY + 4, and a car below bottomLineY - 20 dies.
      /// </summary>
      const float MIN_CAMERA_Y = 4f;
      const float DEATH_Y = -20f;

      const float REVIVE_CAMERA_TWEEN_DURATION = 1f;

      public override string nameSuffix { get; }
      public override PlayerAction backAction { get; } = InputController.playerActions.back;
      /// <summary>
      /// Shows or hides the play UI by toggling the canvas camera.
      /// </summary>
      public bool playUiEnabled { get => canvasCamera.enabled; set => canvasCamera.enabled = value; }
      public IRxVal<PlayState> playState => _playState;
      public IRxVal<PlayUI.PlayUI.PauseState> pauseState => playUIInit.pauseState;
      public IRxVal<int> achievementStars => _achievementStars;
      public UnityEngine.Camera camera => backing.camera;
      Camera canvasCamera => backing.canvasCamera;

      /// <summary>
      /// Returns the live counter itself, so callers can both read and change it; an enum value
      /// outside the three names, such as a cast byte 3, throws ArgumentOutOfRangeException.
      /// </summary>
      public IRxRef<uint> getCollectable(Collectible collectible) {
        if (collectible == Collectible.HEALTH) return healthCollected;
        if (collectible == Collectible.AMMO) return ammoCollected;
        if (collectible == Collectible.COINS) return coinsCollected;
        return F.throws<IRxRef<uint>>(new ArgumentOutOfRangeException($"Unknown {nameof(Collectible)} value: {collectible}"));
      }

      public void setControlsActive(bool go, bool tilt, bool actions) {
        _goEnabled.value = go;
        _tiltEnabled.value = tilt;
        _actionsEnabled.value = actions;
      }

      /// <summary>
      /// getActiveControls returns the switches in the same go, tilt, actions order, so a saved
      /// tuple can be passed straight back here.
      /// </summary>
      public void setControlsActive(Tpl<bool, bool, bool> tpl) => setControlsActive(tpl._1, tpl._2, tpl._3);
      public Tpl<bool, bool, bool> getActiveControls => F.t(_goEnabled.value, _tiltEnabled.value, _actionsEnabled.value);

      /// <summary>
      /// Picks the UI Init by the runtime type of the cloned binding. AdvancedPlayUI returns before
      /// the shared params are built. The cannon-tilt and ammo tank kinds are tested only inside
      /// the tank branch, before the plain tank Init. When a tank binding lacks a projectile
      /// binding, or a Minecraft UI meets a non-Minecraft level, the error is logged and later
      /// checks still run. StandardPlayUI comes last, and anything left unmatched throws.
      /// </summary>
      PlayUI.PlayUI.Init initializePlayUI(
        PlayUI.PlayUI binding, UnityOptionGraphicStyle graphicStyleOpt, IRxVal<bool> moveGUIUp,
        LevelId levelId, Option<IRxVal<uint>> healthOpt, Option<GameCoinsModel> coinsModelOpt,
        bool wasLevelFinishedBefore
      ) {
        // Gives the standard go button the world's play icon before any Init is built.
        if (binding is PlayUI.StandardPlayUI standardUI) standardUI.goButtonImage.sprite = world.playIcon;
        if (binding is PlayUI.AdvancedPlayUI advancedPlayUI) {
          // safeties
          var myCar = (AdvancedCar) car;
          return new PlayUI.AdvancedPlayUI.Init(
            advancedPlayUI, this, myCar,
            world.getAchievements(levelId), world.tricksGraphicStyleOpt,
            _goEnabled, _tiltEnabled, _actionsEnabled
          );
        }

        // Shared constructor arguments for every non-advanced UI kind below.
        var cparams = new PlayUI.StandardPlayUIBase.StandardPlayUIConstructorParams(
          world, moveGUIUp, healthOpt, car, graphicStyleOpt, _goEnabled, _tiltEnabled, _actionsEnabled
        );

        if (binding is PlayUI.RCPlayUI rcPlayUI) {
          var init = new PlayUI.RCPlayUI.Init(rcPlayUI, cparams, _playState);
          // Keeps the RC finish place so levelEnded can report it.
          tracker.track(init.onRCFinished.subscribe(backing.gameObject,
            place => finishedPlace = F.some(place)
          ));
          return init;
        }
        if (binding is PlayUI.TransformersPlayUI transformersPlayUI) return new PlayUI.TransformersPlayUI.Init(transformersPlayUI, cparams, camera);
        if (binding is PlayUI.TankPlayUI tankPlayUI) {
          // Left carries an error that is logged; right is the projectile binding the tank Init
          // needs.
          var carProjectileBindingResult = tankPlayUI.findCarProjectileBinding(car, car.maybePlayerCar.map(a => a.sprites));
          if (carProjectileBindingResult.isLeft) {
            Log.d.error(carProjectileBindingResult.__unsafeGetLeft);
          }
          else {
            var carProjectileBinding = carProjectileBindingResult.__unsafeGetRight;
            if (binding is PlayUI.TankCannonTiltPlayUI tankCannonTiltPlayUI) return new PlayUI.TankCannonTiltPlayUI.Init(tankCannonTiltPlayUI, cparams, carProjectileBinding);
            if (binding is PlayUI.TankPlayUIWithAmmo tankPlayUIWithAmmo) return new PlayUI.TankPlayUIWithAmmo.Init(
              tankPlayUIWithAmmo, cparams, ammoCollected, carProjectileBinding
            );
            return new PlayUI.TankPlayUI.Init(tankPlayUI, cparams, carProjectileBinding);
          }
        }
        if (binding is PlayUI.FirefighterPlayUI firefighterPlayUI) return new PlayUI.FirefighterPlayUI.Init(firefighterPlayUI, cparams);
        if (binding is PlayUI.TrainsPlayUI trainsPlayUI) return new PlayUI.TrainsPlayUI.Init(trainsPlayUI, cparams);
        // Expects a wheeled car; any other car type makes the cast throw.
        if (binding is PlayUI.SkateboardPlayUI skateboardPlayUI) return new PlayUI.SkateboardPlayUI.Init(skateboardPlayUI, cparams, (BaseCarWithWheels) this.car, ammoCollected);
        if (binding is PlayUI.MinecraftPlayUI minecraftPlayUI) {
          if (level.reference is global::Code.Blocks.MinecraftLevel minecraftLevel) {
            // The Minecraft pause panel is cloned under the UI binding and handed to its Init.
            var minecraftPausePanel =
              minecraftPlayUI.minecraftPausePanel.prefab.clone(parent: binding.transform);
            return new PlayUI.MinecraftPlayUI.Init(
              minecraftPlayUI, cparams, camera, minecraftPausePanel, coinsModelOpt, minecraftLevel,
              wasLevelFinishedBefore
            );
          }
          else {
            Log.d.error($"play UI is {nameof(PlayUI.MinecraftPlayUI)}, but level was not minecraft level {level.reference}!");
          }
        }
        if (binding is PlayUI.StandardPlayUI standardPlayUI) return new PlayUI.StandardPlayUI.Init(standardPlayUI, cparams);
        throw new Exception($"Unhandled PlayUI initialization: {binding}");
      }



      /// <summary>
      /// Setup order matters. Camera events are subscribed first, the level and start position are
      /// resolved, then the car is spawned, then the UI is built, since it needs the car. Only
      /// after every subscription is wired is the static instance set and the pending callbacks
      /// fired, so those callbacks see a complete LevelInit. The car field is still null while the
      /// start points are computed, which the per-frame part-tracking callback allows for.
      /// </summary>
      public LevelInit(
        Init backing, BaseCar carPrefab, Option<BaseCar.CarLevelInitData> carInitData, WorldBinding world,
        string label, LevelId levelId, IRxVal<bool> moveGUIUp, IObserver<ScreenEvent> eventStream,
        Option<WorldModel.BlockLevelData> levelLoadData, IRxRef<float> backgroundScale,
        bool wasLevelFinishedBefore
      ) : base(backing) {
        // Camera chase, reset and offset events are tied to tracker, so they stop on Dispose.
        CameraChaseEvent.onEvent_.subscribe(
          tracker, evt => this.setChase(evt.transformToChase, evt.duration, evt.zoom)
        );
        CameraResetChaseEvent.onEvent_.subscribe(
          tracker, evt => this.resetChase(evt.duration)
        );
        MoveCameraOffsetOverTime.onEvent_.subscribe(
          tracker, evt => this.customCameraOffset = new CameraOffsetData(evt.offset, evt.duration)
        );

        // finished is the read side of _finished, which levelEnded completes.
        this.finished = Future.async(out _finished);

        // Each change adds the difference to the persistent coins, counting from 0 when there is
        // no previous value; going from 3 to 4 collected adds 1 coin.
        foreach (var gameCoinsModel in backing.coinsModelOpt) {
          coinsCollected
            .changesOpt((Option<uint> maybeOld, uint current) => current - maybeOld.getOrElse(0u))
            .subscribe(backing.gameObject, diff => gameCoinsModel.coins += (int) diff);
        }

        this.nameSuffix = label;
        this.world = world;

        this._cameraBackgroundScale = backgroundScale;
        backing.backing.distanceText.gameObject.SetActive(Application.isEditor);

        camera.farClipPlane = world.cameraFarClip;

        // The level is the Level component on the root object named "Level".
        var levelComponent = GameObject.Find("/Level").GetComponent<Level>();
        level = UnityRef.a(levelComponent);
        tracker.track(level);

        // level properties
        worldLp = UnityRef.a(level.reference.worldBindingLp);
        tracker.track(worldLp);
        level.reference.cameraScaleMode.apply(camera, backgroundScale);

        // WATER INITIALISATION
        WaterSplash.initWorld(worldLp.reference.splashParticles);
        // Uses the level's own finish delay when it enables one, otherwise half a second.
        finishDelaySeconds = level.reference.useFinishDelay ? level.reference.finishDelaySeconds : 0.5f;
        // Without block data the start is the level's "Start Position" child and its own revive
        // points. With block data the block scenes are laid out end to end and the start and
        // revive points come from the parts.
        var startAndRevivePoints = levelLoadData.fold(
          () => F.t(levelComponent.transform.Find("Start Position"),
            level.reference.getRevivePoints),
          ld => {
            Transform spawnPos = null;
            var lastPos = Vector3.zero;

            var paths = new HashSet<string>();
            var levelParts = new List<LevelBlockBinding>();
            var currentDrivingIdx = 0;

            foreach (var part in ld.levelData) {
              // SCENE LOADING STUFF HERE
              var path = part.scenePath;
              var scene = SceneManager.GetSceneByPath(path);
              var gos = scene.GetRootGameObjects();
              // Each block scene should have exactly one root: the editor throws, a build logs the
              // error and goes on.
              if (gos.Length != 1) {
                var e = new Exception($"Scene has more than one object [{path}]");
                if (Application.isEditor) throw e; else Log.d.error(e);
              }
              var maybeLevelBlockBinding = gos.collectFirst(o => o.GetComponent<LevelBlockBinding>().opt());
              if (!maybeLevelBlockBinding.isSome) {
                var e = new Exception($"Scene has no {nameof(LevelBlockBinding)} [{path}]");
                if (Application.isEditor) throw e; else Log.d.error(e);
                continue;
              }

              var lp = maybeLevelBlockBinding.@get;
              if (!ld.supportsEnemyBikers) {
                lp.destroyEnemyBikers();
              }

              // A scene path used again is cloned, so each occurrence gets its own objects; the
              // first use keeps the loaded instance.
              if (paths.Contains(path)) {
                lp = lp
                  .clone();
              }
              else {
                paths.Add(path);
              }

              levelParts.Add(lp);
              // Moves the part so its startPos lands on the previous part's end plus the part's
              // offset. A part at (0,0) with startPos at (-3,2), after an end at (50,4) with
              // offset (1,0), goes to (54,2), putting startPos at (51,4).
              lp.transform.position = lp.transform.position - lp.startPos.position + lastPos + (Vector3) part.offset;

              lastPos = lp.endPos.position;
              // The spawn is the first part's spawn position.
              spawnPos = spawnPos == null ? lp.spawnPos : spawnPos;
            }

            // Every part's start plus the last part's end describe the track that the background
            // terrains are rebuilt along.
            var levelPoints = levelParts.Select(lp => lp.startPos.position)
              .Concat(levelParts.Last().endPos.position).ToList();
            var maybeBackgroundTerrains = levelComponent.GetComponentInChildren<BlockLevelBackgroundTerrains>().opt();
            maybeBackgroundTerrains.voidForeach(backgroundTerrains => backgroundTerrains.regenerateBackgrounds(levelPoints, spawnPos.position));
            foreach (var lp in levelParts) {
              lp.activate();
            }

            // Every frame it steps currentDrivingIdx one part at a time toward the part whose x
            // range holds the car, or the spawn before the car exists. It then sets the level's
            // bottomLineY from that part's start height plus its deathOffset, which moves both the
            // camera floor and the death line.
            tracker.track(ASync.EveryFrame(levelComponent.gameObject, () => {
              var pos = car ? car.body.transform.position.x : spawnPos.position.x;
              while (pos < levelParts[currentDrivingIdx].startPos.position.x && currentDrivingIdx - 1 >= 0) currentDrivingIdx--;
              while (pos > levelParts[currentDrivingIdx].endPos.position.x && currentDrivingIdx + 1 < levelParts.Count) currentDrivingIdx++;
              level.reference.bottomLineY = levelParts[currentDrivingIdx].startPos.position.y +
                                            levelParts[currentDrivingIdx].deathOffset;
              return true;
            }));

            // Revive points are the spawn positions of all parts, in track order.
            return F.t(spawnPos, levelParts.Select(lp => (Vector2) lp.spawnPos.position).ToImmutableArray().some());
          }
        );
        var startPos = startAndRevivePoints._1;
        var revivePoints = startAndRevivePoints._2;

        if (!levelComponent || !startPos)
          throw new Exception(
            $"Can't initialize level. [scene name={SceneManager.GetActiveScene().name}]" +
            $"[levelComponent={levelComponent}][startPos={startPos}]"
          );

        realStartTime = Time.realtimeSinceStartup;
        startedDrivingTime = Time.time;
        startFrame = Time.frameCount;
        // Points that fail validation are logged with the level label and give None, so no revive
        // is offered.
        revivePointsManagerOpt = revivePoints
          .flatMap(points => CarPathProgressManager.ValidatedInput.create(points)
            .match(
              error => {
                Log.d.error($"{error} at {nameSuffix}");
                return Option<CarPathProgressManager.ValidatedInput>.None;
              },
              valid => valid.some()
            ).map(a => new CarPathProgressManager(a))
          );

        // Instantiates the player car with the world's starting HP and, when car init data is
        // given, with the level part's car audio group and the shared material factory.
        car = Object.Instantiate(carPrefab);
        var carInitDataOpt = carInitData.map(data => new BaseCar.CarInitData(data, worldLp.reference.carAudioGroup, backing.carMaterialFactory));
        car.init(playerControlled: true, world.playerStartingHp, carInitDataOpt, levelId);
        baseCarWithWheels = F.opt(car as BaseCarWithWheels);
        // posit player
        this.car.transform.position = startPos.transform.position.with3(z: world.carZ);
        carLastPos = this.car.body.transform.position;
        // player UI
        var playUI = world.playUIPrefab.clone(parent: backing.backing.playUIParent);
        playUIInit = initializePlayUI(
          playUI, world.tricksGraphicStyleOpt, moveGUIUp, levelId, car.healthOpt.map(a => a.currentHealth.asVal()),
          backing.coinsModelOpt, wasLevelFinishedBefore
        );
        playUIInit.home.onClick.subscribe(backing.gameObject, _ => eventStream.push(ScreenEventHomeClicked.instance));
        playUIInit.restart.onClick.subscribe(backing.gameObject, _ => eventStream.push(ScreenEventRestartClicked.instance));
        tracker.track(playUIInit);

        // needs final subscription on change
        if (this.car is AdvancedCar advCar) advCar.initAdvanced(_playState);

        // Hides the start marker. It also seeds currentCameraPos with the same start position, so
        // the first lerps in onUpdate begin from there instead of sweeping in from elsewhere.
        startPos.gameObject.SetActive(false);
        this.camera.transform.position = this.currentCameraPos = startPos.transform.position.with3(
          z: world.initialCameraZoom
        );

        // We don't use ObsoleteTrigger or OnTriggerEnter2D
        // since triggers are on objects which move after collision (coins).
        backing.gameObject.subscribe(car.finishTrigger, _ => this.finish());

        // Coins are deactivated on first contact, so only the first contact counts. Any other
        // object is checked for an AchievementStar, whose component is destroyed (not its
        // GameObject) after it is counted.
        backing.gameObject.subscribe(
          car.carTrigger, c => {
            // ignore if the collider was disabled this frame.
            var go = c.gameObject;
            if (go.activeSelf && c.CompareTag(Tags.coin)) {
              go.SetActive(false);
              coinsCollected.value++;
              var soundInfo = this.worldLp.reference.customCoinSound;
              if (soundInfo)
                soundInfo.play();
              else
                AudioPlayer.play(backing.backing.coinAudio);
            }
            else {
              var star = go.GetComponent<AchievementStar>();
              if (star) {
                _achievementStars.value++;
                Destroy(star);
              }
            }
          }
        );
        prevVelocity = Vector2.zero;

        // Entries missing a sprite or a sound are logged and skipped.
        collisionSounds = new Dictionary<int, SoundInfo>();
        foreach (var e in worldLp.reference.hitSoundData) {
          if (e.sprite == null || e.sound == null) {
            Log.d.error($"Hit Sound Data element is not set in [{worldLp.reference.name}]");
            continue;
          }

          var instanceID = e.sprite.GetInstanceID();
          collisionSounds[instanceID] = e.sound;
        }

        backing.gameObject.subscribe(car.collisions, carCollision);

        // setup car sounds
        var driveSounds = new Dictionary<int, ContinuousSoundPlayer>();
        foreach (var e in worldLp.reference.driveSoundData) {
          if (e.sprite == null || e.sound == null) {
            Log.d.error($"Drive Sound Data element is not set in [{worldLp.reference.name}]");
            continue;
          }

          var instanceID = e.sprite.GetInstanceID();
          var soundPlayer = car.body.gameObject.AddComponent<ContinuousSoundPlayer>();
          soundPlayer.init(e.sound);
          driveSounds[instanceID] = soundPlayer;
        }


        // Sound for the surface the wheels touch now. On each touch change the previous one stops
        // and the sound mapped to the new sprite, if any, starts at the current speed ratio; each
        // fixed step then keeps its volume in line with speed.
        Option<ContinuousSoundPlayer> prevSound = F.none<ContinuousSoundPlayer>();

        foreach (var bCar in baseCarWithWheels) {
          bCar.wheelTouch.subscribe(backing.backing.gameObject, (Option<Sprite> opt) => {
            foreach (var sound in prevSound) {
              sound.stop();
            }

            prevSound = opt.flatMap(
              spr => driveSounds.get(spr.GetInstanceID()).tap(
                sp => sp.playWithVolume(this.car.getCurrentSpeedRatio())
              )
            );
          });
        }
        backing.backing.gameObject.subscribe(car.onFixedUpdate, _ => {
          foreach (var sound in prevSound) {
            sound.setVolume(this.car.getCurrentSpeedRatio());
          }
        });

        // Pushes the finish object to z 0.1 when the level has one.
        var finishGO = GameObject.Find("Level/Finish");
        if (finishGO != null) {
          finishGO.transform.localPosition = finishGO.transform.localPosition.with3(z: 0.1f);
        }

        // Every Rigidbody2D in all loaded scenes is set to interpolate between physics steps,
        // which smooths what the Update-driven camera sees.
        var rigidBodies = Enumerable.Range(0, SceneManager.sceneCount)
          .Select(SceneManager.GetSceneAt)
          .SelectMany(s => s.findObjectsOfTypeAll<Rigidbody2D>());
        foreach (var rigidBody in rigidBodies) {
          rigidBody.interpolation = RigidbodyInterpolation2D.Interpolate;
        }

        foreach (var dirtData in worldLp.reference.screenDirtOpt.value) {
          tracker.track(new ScreenDirtData.Init(dirtData, this.car));
        }

        // Hooks the per-frame handlers onto the PlayScreen events; the teardown below removes
        // them.
        backing.backing.onFixedUpdate += this.onFixedUpdate;
        backing.backing.onUpdate += this.onUpdate;

        DConsole.instance.onShow += this.onDConsoleShow;

        // SINGLETON
        _instance.value = this.some();

        // Teardown: unhook handlers, destroy the UI, move to the world's default mixer snapshot if
        // set, load the empty scene and clear the static instance.
        tracker.track(new Subscription(() => {
          Log.d.debug($"Unsubscribing from handlers: {this}");
          backing.backing.onFixedUpdate -= this.onFixedUpdate;
          backing.backing.onUpdate -= this.onUpdate;
          DConsole.instance.onShow -= this.onDConsoleShow;
          Object.Destroy(playUI.gameObject);
          world.defaultAMSnapshot.voidForeach(a => a.TransitionTo(0));
          // unload scene will unload all scenes.
          SceneManager.LoadScene(GeneratedBuildInfo.emptyScene);
          _instance.value = _instance.value.none;
        }));

        // Swaps in this level's distance-based sound volume and restores the previous function on
        // Dispose.
        SoundEffectPlayer.VolumeFromPosition oldVolumeFromPosition = SoundEffectPlayer.volumeFromPosition;
        SoundEffectPlayer.volumeFromPosition = this.soundEffectVolume;
        tracker.track(new Subscription(
          () => SoundEffectPlayer.volumeFromPosition = oldVolumeFromPosition
        ));

        this.worldLp.reference.startSound.playIfSet();

        // Fires the queued callbacks once and clears them, so later levels do not call them again.
        if (_onPlayScreenInitialized != null) {
          _onPlayScreenInitialized(this);
          _onPlayScreenInitialized = null;
        }
      }

      /// <summary>
      /// Kills any camera rotation tween, then resets the camera scale and rotation before the base
      /// leave logic.
      /// </summary>
      public override void onLeave() {
        foreach (var anim in currentRotationAnim) {
          anim.Kill();
        }

        Level.CameraScaleMode.resetValues(this.camera, this._cameraBackgroundScale);
        camera.transform.localRotation = Quaternion.identity;
        base.onLeave();
      }

      /// <summary>
      /// Acts only from PLAYING or REVIVING, so repeated calls after LOST do nothing.
      /// </summary>
      void lose() {
        if (_playState.value != PlayState.PLAYING && _playState.value != PlayState.REVIVING) return;
        _playState.value = PlayState.LOST;
        levelEnded(won: false, F.none<float>(), testModeRestart: false);
      }

      /// <summary>
      /// Acts only from REVIVING. Resets the camera chase to the revive point, puts the car upright
      /// there, resets its state and shows the body again, then calls onRevive on every
      /// IOnCarRevive in the car's hierarchy, inactive ones included, using a pooled list that is
      /// returned afterwards.
      /// </summary>
      void continueGame(Vector3 pos) {
        if (_playState.value != PlayState.REVIVING) return;
        _playState.value = PlayState.PLAYING;
        chaseController.resetChase(0.2f, pos.withZ(world.initialCameraZoom));
        car.body.transform.rotation = Quaternion.identity;
        car.body.transform.position = pos;
        car.resetState();
        car.body.gameObject.SetActive(true);

        var pool = Smooth.Pools.ListPool<IOnCarRevive>.Instance;
        var receivers = pool.Borrow();
        car.gameObject.GetComponentsInChildren(true, receivers);
        foreach (var receiver in receivers) {
          receiver.onRevive();
        }
        pool.Release(receivers);
      }

      /// <summary>
      /// Acts only from PLAYING, so later finish triggers are ignored, and FINISHED stops the play
      /// time. The coin multiplier applies only when a CargoDeliveryChecker is present and has lost
      /// its cargo; otherwise it is None. WON follows after finishDelaySeconds.
      /// </summary>
      void finish() {
        if (_playState.value != PlayState.PLAYING) return;
        _playState.value = PlayState.FINISHED;
        if (level.reference.playLevelFinishSound) {
          this.worldLp.reference.finishSound.playIfSet(SoundInfo.PlayIn.allScenes);
        }
        playUIInit.completedLevel(this.levelPlayTime);

        var coinMultiplier = car.GetComponent<CargoDeliveryChecker>().opt()
          .filter(c => !c.hasCargo)
          .map(c => c.coinMultiplierOnFailure);
        // level done, disable inputs & delay screen switch

        ASync.WithDelay(
          finishDelaySeconds, () => this.finishWithoutDelay(coinMultiplier, testModeRestart: false), backing.backing
        );
      }

      /// <summary>
      /// Sets WON without checking the current state; it is reached from the delayed finish and
      /// from the F testing shortcut.
      /// </summary>
      void finishWithoutDelay(Option<float> coinMultiplier, bool testModeRestart) {
        _playState.value = PlayState.WON;
        levelEnded(won: true, coinMultiplier, testModeRestart);
      }

      /// <summary>
      /// Average FPS is frames over real seconds: 1800 frames in 30 s gives 60. After completing
      /// the promise, the finish place and distance are reset.
      /// </summary>
      void levelEnded(bool won, Option<float> coinMultiplier, bool testModeRestart) {
        float realTime = Time.realtimeSinceStartup - realStartTime;
        int frames = Time.frameCount - startFrame;

        float fps = frames / realTime;

        // Shows the UI again so the end-of-level flow is visible.
        playUiEnabled = true;

        _finished.complete(new LevelCompletedData(
          won: won,
          achievedStars: _achievementStars.value,
          time: this.levelPlayTime,
          avgFps: fps,
          advanced: F.opt(car as AdvancedCar).map(adv => adv.toLevelCompletedData()),
          distance: distance,
          maxCarSpeed: world.carPhysics.maxSpeed,
          finishPlace: finishedPlace,
          coinMultiplier: coinMultiplier,
          testModeRestart: testModeRestart
        ));
        this.finishedPlace = F.none<FinishPlace>();
        this.distance = 0;
      }

      /// <summary>
      /// Blocks the shake check for the next five fixed steps; onFixedUpdate counts pauseShake
      /// down.
      /// </summary>
      public void gotForce() {
        pauseShake = 5;
      }

      /// <summary>
      /// The sound comes first from a SoundOnCarCollision on the rigidbody's object, otherwise from
      /// the collider's sprite, then the rigidbody's sprite, mapped through collisionSounds.
      /// Relative speed is divided by 1 + bounciness. Below 2 it is silent, from 2 to 8 the volume
      /// is speed / 8, and from 8 up it is full. Speed 6 with bounciness 0.5 gives 4, so volume
      /// 0.5.
      /// </summary>
      void carCollision(Collision2D col) {
        SoundInfo soundInfo = null;
        if (col.rigidbody && col.rigidbody.gameObject) {
          var comp = col.rigidbody.gameObject.GetComponent<SoundOnCarCollision>();
          if (comp) soundInfo = comp.sound;
        }
        if (soundInfo == null) {
          Sprite sprite = null;
          if (col.collider && col.collider.gameObject) {
            sprite = getSpriteForSound(col.collider.gameObject);
          }
          if (!sprite) {
            if (col.rigidbody && col.rigidbody.gameObject) {
              sprite = getSpriteForSound(col.rigidbody.gameObject);
            }
          }

          if (!sprite) return;
          var instanceID = sprite.GetInstanceID();
          collisionSounds.TryGetValue(instanceID, out soundInfo);
        }

        if (soundInfo != null) {
          var velocity = col.relativeVelocity.magnitude;
          var bounciness = col.collider.sharedMaterial ? col.collider.sharedMaterial.bounciness : 0f;
          velocity /= 1f + bounciness;
          if (velocity < 2) return;
          soundInfo.play(velocity < 8f ? velocity / 8.0f : 1f);
        }
      }

      /// <summary>
      /// Prefers the SpriteRenderer's sprite and falls back to a SpriteSoundReference; returns null
      /// when neither has one.
      /// </summary>
      static Sprite getSpriteForSound(GameObject go) {
        var spriteRendererComp = go.GetComponent<SpriteRenderer>();
        if (spriteRendererComp && spriteRendererComp.sprite) return spriteRendererComp.sprite;
        var spriteSoundComp = go.GetComponent<SpriteSoundReference>();
        return spriteSoundComp ? spriteSoundComp.sprite : null;
      }

      /// <summary>
      /// Uses the level part's distance curve and max distance when it enables distance-based
      /// volume; otherwise every effect plays at full volume.
      /// </summary>
      float soundEffectVolume(Vector3 position) {
        if (world && worldLp.reference.useSoundEffectPlayerDistance) {
          return ContinuousSoundInfo.calculateVolume(
            position,
            worldLp.reference.soundDistanceCurve,
            worldLp.reference.soundMaxDistance
          );
        }

        return 1;
      }

      /// <summary>
      /// The revive popup gets the back press first, then the play UI.
      /// </summary>
      public override bool handleBack()
        => backing.revivePopupOpt.fold(false, a => a.handleBack())
          || playUIInit.handleBack();

      #region Every frame functions (MET)

      /// <summary>
      /// Disabled go gives Nothing, auto movement forces AccelerateForward, and otherwise the UI's
      /// drive mode is used. Tilt is clamped to [-1, 1], or 0 when tilt is disabled.
      /// </summary>
      void onFixedUpdate() {
        var carInput = playUIInit.carInput;
        car.updatePhysics(
          this._goEnabled.value ? this.autoMovementOn ? BaseCar.DriveMode.AccelerateForward : carInput.driveMode : BaseCar.DriveMode.Nothing,
          this._tiltEnabled.value ? Mathf.Clamp(carInput.tilt, -1, 1) : 0
        );
        AdvancedCar advCar = car as AdvancedCar;
        if (advCar != null) {
          // Need to check that user moved the car otherwise time won't be tracked (from currentTime to startedDrivingTime)
          if (!advCar.startedDriving) {
            startedDrivingTime = Time.time;
          }
        }
        // Play time stops advancing once the state leaves PLAYING.
        if (playState.value == PlayState.PLAYING)
          currentTime = Time.time;

        // Engine audio plays only while the car is driving and its wheels are not locked.
        bool wheelsNotLocked = baseCarWithWheels.fold(true, c => !c.wheelPositionsLocked);
        bool shouldCarMakeSound = car.driveModeForSounds != BaseCar.DriveMode.Nothing && wheelsNotLocked;
        car.maybePlayerCar.voidForeach(playerCar => {
          playerCar.carAudioPlayer.everyFrame(shouldCarMakeSound);
        });

        var velocity = car.body.velocity;
        // A velocity change from (12,0) to (0,0) in one step has magnitude 12, which is above the
        // default threshold of 10 and starts a 0.5 s shake.
        if (pauseShake <= 0 && (prevVelocity - velocity).magnitude > backing.backing.cameraShakeThreshold) {
          shakeSeconds = 0.5f;
          worldLp.reference.carShakeSound.playIfSet();
        }

        // pauseShake keeps dropping below zero; only whether it is <= 0 matters.
        pauseShake--;
        prevVelocity = velocity;

        // Adds the straight-line distance moved since the last fixed step.
        distance += (carLastPos - this.car.body.transform.position).magnitude;
        carLastPos = this.car.body.transform.position;
      }

      /// <summary>
      /// Order each frame: testing shortcuts, camera target, smoothing and chase, the sick-car
      /// state machine, then the death check.
      /// </summary>
      void onUpdate() {
        // Needed if game is paused when reviving
        float manualDeltaTime = playState.value == PlayState.REVIVING ? Time.unscaledDeltaTime : Time.deltaTime;

        if (TestingShortcuts.enabled) {
          if (Input.GetKeyDown(KeyCode.A)) autoMovementOn = !autoMovementOn;
          if (Input.GetKeyDown(KeyCode.F)) {
            finishWithoutDelay(coinMultiplier: F.none<float>(), testModeRestart: false);
            return;
          }

          if (Input.GetKeyDown(KeyCode.G)) {
            // Marks the car lost; the death check picks it up on a later frame.
            car.lost = true;
            return;
          }
        }


        var carPos = this.car.body.transform.position;
        // offset the camera to running direction.
        var cameraZoom = world.initialCameraZoom
                         - world.cameraSpeedZoom
                         *
                         (world.cameraSpeedZoomMode == WorldBinding.CameraSpeedZoomMode.OnlyX
                           ? this.car.body.velocity.x
                           : this.car.body.velocity.magnitude);

        foreach (var zoom in customCameraZoom)
          cameraZoom = zoom;

        Vector3 camPos = new Vector3(
          carPos.x,
          carPos.y,
          cameraZoom
        );

        // Keeps the camera base at least MIN_CAMERA_Y above the current bottom line.
        if (camPos.y < MIN_CAMERA_Y + level.reference.bottomLineY)
          camPos.y = MIN_CAMERA_Y + level.reference.bottomLineY;

        camPos += world.cameraOffset;
        // A camera tracker adds its x offset and remaps car y into its inner range, keeping the
        // result only when it is finite.
        foreach (var trackerBoundaries in level.reference.cameraTracker.value) {
          camPos.x += trackerBoundaries.xOffset;
          var newY = MathUtils.remap(
            carPos.y,
            trackerBoundaries.yMin,
            trackerBoundaries.yMax,
            trackerBoundaries.yMin + trackerBoundaries.yOffset,
            trackerBoundaries.yMax - trackerBoundaries.yOffset
          );
          if (!float.IsNaN(newY) && !float.IsInfinity(newY)) {
            camPos.y = newY;
          }
        }

        // camera shake!
        if (world.enableCameraShake) {
          // Counts down with manualDeltaTime, so shakes still end while time is frozen during a
          // revive.
          if (shakeSeconds > 0) {
            shakeSeconds -= manualDeltaTime;
            camPos += UnityEngine.Random.onUnitSphere * backing.backing.cameraShakeMagnitude;
          }

          if (customShakeSeconds > 0) {
            customShakeSeconds -= manualDeltaTime;
            camPos += UnityEngine.Random.onUnitSphere * customShakeMagnitude;
          }
        }

        var updateCamera = moveCamera;

        // In the editor, holding the right mouse button freezes the camera, and the distance label
        // is refreshed.
        if (Application.isEditor) {
          if (Input.GetMouseButton(1)) updateCamera = false;

          this.backing.backing.distanceText.text = string.Format("{0:F} m", distance);
        }

        if (updateCamera) {
          var cameraMoveChangeSpeed = world.cameraMoveChangeSpeed;
          foreach (var moveSpeed in customCameraMoveSpeed) cameraMoveChangeSpeed = moveSpeed;
          var cameraZoomChangeSpeed = world.cameraZoomChangeSpeed;
          foreach (var zoomSpeed in customCameraZoomSpeed) cameraZoomChangeSpeed = zoomSpeed;

          // Each axis moves a fraction delta × speed of the remaining gap: speed 5 at 60 FPS
          // covers about 8% per frame. Mathf.Lerp clamps that fraction to 1.
          currentCameraPos = new Vector3(
            Mathf.Lerp(currentCameraPos.x, camPos.x, manualDeltaTime * cameraMoveChangeSpeed),
            Mathf.Lerp(currentCameraPos.y, camPos.y, manualDeltaTime * cameraMoveChangeSpeed),
            Mathf.Lerp(
              currentCameraPos.z,
              camPos.z,
              manualDeltaTime * cameraZoomChangeSpeed
            )
          );

          currentCameraOffset = Vector3.SmoothDamp(currentCameraOffset, customCameraOffset.offset, ref cameraOffsetVelocity, customCameraOffset.duration);

          var startingCamPos = currentCameraPos + currentCameraOffset;
          // While a chase is active the chase controller blends from the current camera position
          // toward its target.
          var chasePosition = chaseController.state == CameraChaseController.ChaseState.NONE ? startingCamPos :
            chaseController.getCameraPos(camera.transform.position, startingCamPos, manualDeltaTime);
          this.camera.transform.position = chasePosition;
        }

        SickCarStateMachine.run(ref sickCarStateMachine, this.car, this.world);

        // Checked only while PLAYING, so onDeath runs once per life.
        if (_playState.value == PlayState.PLAYING
            && (carPos.y < DEATH_Y + level.reference.bottomLineY || car.lost)
        ) {
          onDeath();
        }
      }

      /// <summary>
      /// A revive is offered only when the popup exists, car.canRevive accepts it, a revive point
      /// is known and showPopup gives a future; otherwise the level is lost at once. On a revive,
      /// the body is hidden, the camera chases the revive point and time is frozen. The popup's
      /// answer then continues or loses and unfreezes time.
      /// </summary>
      void onDeath() {
        _playState.value = PlayState.REVIVING;
        this.customCameraMoveSpeed = customCameraZoom = customCameraZoomSpeed = F.none<float>();
        this.playUiEnabled = true;
        this.moveCamera = true;

        var revivePopupOpt = backing
          .revivePopupOpt
          .filter(car.canRevive);

        // Revive point is the end of the path segment closest to where the car died.
        var revivePointOpt = this.revivePointsManagerOpt.map(a => a.getClosestSegmentEnd(car.body.position));

        revivePopupOpt.zip(revivePointOpt)
          .flatMap(tpl => {
            var popup = tpl._1;
            var revivePoint = tpl._2;
            return popup.showPopup().map(future => F.t(future, revivePoint));
          })
          .voidFold(
            this.lose,
            tpl => {
              var future = tpl._1;
              var revivalPosition = tpl._2;
              car.body.gameObject.SetActive(false);
              this.setChase((Vector3) revivalPosition, REVIVE_CAMERA_TWEEN_DURATION, world.initialCameraZoom);
              // Change time scale to 0 when revive starts:
              this.stopTimeRevive.active = true;
              future.onComplete(
                revived => {
                  if (revived) this.continueGame(revivalPosition);
                  else this.lose();

                  // Change time scale back after revive end:
                  this.stopTimeRevive.active = false;
                }
              );
            }
          );
      }
      #endregion

      #region Public data

      public float levelPlayTime => this.currentTime - this.startedDrivingTime;

      #endregion Public data

      /// <summary>
      /// Target is either a transform to follow or a fixed point.
      /// </summary>
      void setChase(Either<Transform, Vector3> target, float duration, float zoom)
        => chaseController.chase(target, duration, zoom);

      /// <summary>
      /// Resets the chase from wherever the camera is now.
      /// </summary>
      void resetChase(float duration) => chaseController.resetChase(duration, camera.transform.position);

      /// <summary>
      /// Kills the previous tween first, so only one rotation runs; onLeave kills it too.
      /// </summary>
      public void setRotationOffset(Vector3 rotation, float duration, Ease easeType) {
        foreach (var anim in currentRotationAnim) anim.Kill();
        currentRotationAnim = camera.transform
          .DOLocalRotate(rotation, duration)
          .SetEase(easeType)
          .some();
      }

      #region MET by PM
      /// <summary>
      /// Completes finished with fixed test values and the given place, without changing the play
      /// state.
      /// </summary>
      void testFinishedAct(Option<uint> place) {
        _finished.complete(new LevelCompletedData(
          won: true,
          achievedStars: _achievementStars.value,
          time: this.levelPlayTime,
          avgFps: 100,
          advanced: F.opt(car as AdvancedCar).map(a => a.toLevelCompletedData()),
          distance: 10000f,
          maxCarSpeed: 20,
          finishPlace: place.map(p => new FinishPlace(p)),
          coinMultiplier: F.none<float>(),
          testModeRestart: false
        ));
      }

      /// <summary>
      /// Runs when the debug console opens. An RC UI gets five "Finished N place" actions and any
      /// other UI a single "Finish". The registrations are tracked so they are removed on Dispose.
      /// </summary>
      void onDConsoleShow(DConsole dc) {
        var reg = dc.registrarFor("PlayScreen");
        ISubscription subscription;
        if (playUIInit is PlayUI.RCPlayUI.Init) {
          var lst = System.Linq.Enumerable.Range(1, 5)
            .Select(place => reg.register($"Finished {place} place", () => testFinishedAct(F.some((uint) place))))
            .ToImmutableList();
          subscription = new Subscription(() => {
            foreach (var placeSubscription in lst) {
              placeSubscription.unsubscribe();
            }
          });
        }
        else {
          subscription = reg.register("Finish", () => testFinishedAct(Option<uint>.None));
        }

        tracker.track(subscription);
      }
      #endregion
    }
  }
}
}
