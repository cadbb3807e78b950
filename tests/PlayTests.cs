/*
 * Drives the game through whole play sessions by simulating frames and input, and checks the
 * outcome of each session. Each test calls start to rebuild Main, then pick to tap a level button.
 * It then advances frames with Engine.step while setting player action values or invoking events.
 * Finally it asserts on play state, reported results, camera placement and sounds played. The
 * static game and actions are shared by every test, so start tears down the previous game and
 * zeroes the inputs before building a new one.
 */
using Assets.Code;
using Assets.Code.Cars.events;
using Assets.Code.GamePlugins;
using Assets.Code.Models;
using Assets.Code.Screens.PlayUI;
using Assets.Code.Screens.play;
using Assets.modules.module_sounds;
using com.beltelor.LORVARELGame.Components.Controller;
using com.beltelor.LORVARELLib.Components.DebugConsole;
using com.beltelor.LORVARELLib.Functional;
using DG.Tweening;
using UnityEngine.UI;
using static Assets.Code.Screens.PlayScreen;

public class PlayTests {
  /// <summary>
  /// A PlayUI subclass with no init of its own, used in J9 to show that picking a level with an
  /// unrecognised UI type throws.
  /// </summary>
  class UnknownUI : PlayUI { }

  /// <summary>
  /// Absolute hierarchy prefixes for GameObject.Find. The "(Clone)" parts match Unity's naming of
  /// instantiated prefabs.
  /// </summary>
  const string ui = "/Main/Play Screen/UI/Play UI(Clone)/", popup = "/Main/Play Screen/Revive/Revive Popup(Clone)/";
  static Main game;
  /// <summary>
  /// Action values persist across frames until set again, which is why start zeroes gas, tilt and
  /// back.
  /// </summary>
  static readonly InputController.PlayerActions actions = InputController.playerActions;

  /// <summary>
  /// Disposes each level held by the previous game before destroying it, then disables testing
  /// shortcuts and registers the given UI. It runs one frame before returning, so the level select
  /// exists when the test taps it.
  /// </summary>
  static Main start(PlayUI ui = null) {
    if (game) {
      foreach (var old in game.level) old.Dispose();
      UnityEngine.Object.Destroy(game.gameObject);
    }
    foreach (var a in new[] { actions.gas, actions.tilt, actions.back }) a.setValue(0);
    TestingShortcuts.enabled = false;
    Scenes.register(ui);
    game = Scenes.start();
    Engine.step();
    return game;
  }

  /// <summary>
  /// Button names are one-based, so index 0 taps "Level 1". Reading game.level.@get relies on the
  /// tap having started the level synchronously, and each result reported through finished is
  /// appended to results.
  /// </summary>
  static Init.LevelInit pick(int index, List<LevelCompletedData> results = null) {
    tap($"/Main/Level Select/Level {index + 1}");
    var level = game.level.@get;
    if (results != null) level.finished.onComplete(results.Add);
    return level;
  }

  /// <summary>
  /// Invokes onClick directly instead of simulating a pointer. A path that finds nothing makes
  /// GetComponent throw, which fails the test.
  /// </summary>
  static void tap(string path) => GameObject.Find(path).GetComponent<Button>().onClick.Invoke();

  /// <summary>
  /// The condition is checked before each step, so no frame runs if it already holds. The cap of
  /// 1200 steps is 20 seconds at the 60 steps per second implied by J4, and the final Assert turns
  /// a timeout into a failure.
  /// </summary>
  static void run(Func<bool> until) {
    for (var i = 0; i < 1200 && !until(); i++) Engine.step();
    Assert.True(until());
  }

  internal static void steps(int n) { for (var i = 0; i < n; i++) Engine.step(); }

  /// <summary>
  /// Holds the action for exactly one frame and then releases it, so a handler sees a single press.
  /// </summary>
  static void press(InControl.PlayerAction action) {
    action.setValue(1);
    Engine.step();
    action.setValue(0);
  }

  /// <summary>
  /// Only one-shots added during act are returned, each formatted as clip name and volume with two
  /// decimals, for example "rock hit 0.50". A null clip yields an empty name.
  /// </summary>
  static string[] sounds(Action act) {
    var before = AudioSource.oneShots.Count;
    act();
    return AudioSource.oneShots.Skip(before).Select(s => $"{s.clip?.name} {s.volume:F2}").ToArray();
  }

  [Fact]
  public void J1_aLevelButtonStartsItsLevel() {
    start();
    var picked = new List<LevelId>();
    // Subscribed before the tap, so the levelStart fired by pick(1) is captured as LevelId(1).
    game.levelSelect.levelStart.subscribe(picked.Add);
    var level = pick(1);
    Assert.Equal(new[] { new LevelId(1) }, picked);
    Assert.Equal("Level 2", level.nameSuffix);
    Assert.False(game.levelSelect.gameObject.activeSelf);
  }

  [Fact]
  public void J2_aSceneLevelStartsAtItsStartPosition() {
    start();
    var initialized = 0;
    // Registered before the first pick. After Home and a second pick the count stays at 1.
    onPlayScreenInitialized(_ => initialized++);
    var level = pick(0);
    Assert.Equal((new Vector3(0, 0, -1), new Vector3(0, 0, -10)), (level.car.transform.position, level.camera.transform.position));
    Assert.Equal((level, level.car, 1), (instance.@get, carInstance.@get, initialized));
    Assert.NotNull(GameObject.Find(ui + "Time"));
    tap(ui + "Home");
    pick(0);
    Assert.Equal(1, initialized);
  }

  [Fact]
  public void J3_aBlockLevelJoinsItsBlocksEndToEnd() {
    start();
    var level = pick(1);
    // Level index 1 is built from blocks. The hill scene's root is placed at (20,30) and the next
    // Flat block at (40,0), each starting where the previous one ends.
    Assert.Equal(new Vector3(20, 30), SceneManager.GetSceneByPath(Scenes.hill).GetRootGameObjects()[0].transform.position);
    Assert.Equal(new Vector3(40, 0), GameObject.Find("/Flat(Clone)").transform.position);
    Assert.Equal(new Vector3(2, 0, -1), level.car.transform.position);
    // findObjectsOfTypeAll also counts inactive objects, so this proves only one car exists across
    // all loaded scenes.
    Assert.Single(Enumerable.Range(0, SceneManager.sceneCount).SelectMany(i => SceneManager.GetSceneAt(i).findObjectsOfTypeAll<BaseCar>()));
    var backgrounds = new List<Transform>();
    GameObject.Find("/Level/Backgrounds").GetComponentsInChildren(true, backgrounds);
    Assert.Equal(new Vector3(60, 0), backgrounds.Last().position);
    // After moving the car onto the hill at y 30 and running one frame, the level's bottomLineY
    // follows to 30.
    level.car.body.position = new Vector2(25, 30);
    Engine.step();
    Assert.Equal(30, GameObject.Find("/Level").GetComponent<Level>().bottomLineY);
  }

  [Fact]
  public void J3_aBlockSceneWithoutBindingIsLoggedAndSkipped() {
    start();
    // The hill scene is replaced by a root with no block binding. The level still loads, and the
    // Flat block then lands at (20,-30).
    SceneManager.register(Scenes.hill, () => Editor.make("Not a block"));
    pick(1);
    Assert.Equal(new Vector3(20, -30), GameObject.Find("/Flat(Clone)").transform.position);
  }

  [Fact]
  public void J4_theUIsInputDrivesTheCarAndTheCameraFollows() {
    start();
    var level = pick(0);
    actions.gas.setValue(1);
    // With the first control flag off, gas held at 1 leaves the car still for 10 frames. The later
    // 30/60 check shows play time kept counting during those frames: 10 + 20 steps gives 0.5 s.
    level.setControlsActive(false, true, true);
    steps(10);
    Assert.Equal(0, level.car.body.velocity.x);
    level.setControlsActive(true, true, true);
    steps(20);
    Assert.True(level.car.body.velocity.x > 0);
    Assert.Equal(30 / 60f, level.levelPlayTime, 3);
    var camera = level.camera.transform.position;
    Assert.True(camera.x > 0 && camera.y > 0 && camera.y < 4, $"{camera}");
  }

  [Fact]
  public void J4_theCameraObeysEventsAndShakesOnACrashUnlessForced() {
    start();
    var level = pick(0);
    var camera = level.camera.transform;
    // Chase over 0.5 s with zoom -20. Thirty-one frames cover the 30-frame tween plus one, leaving
    // the camera at (50,50,-20).
    new CameraChaseEvent { duration = 0.5f, zoom = -20 }.set("target", Editor.make("Target", new Vector3(50, 50)).transform).invoke();
    steps(31);
    Assert.Equal(new Vector3(50, 50, -20), camera.position);
    new CameraResetChaseEvent { duration = 0.5f }.invoke();
    steps(31);
    Assert.InRange(camera.position.x, -1, 1);
    // A 90 degree linear rotation over 0.5 s, checked halfway at 15 frames, should sit near 45
    // degrees.
    level.setRotationOffset(new Vector3(0, 0, 90), 0.5f, Ease.Linear);
    steps(15);
    Assert.InRange(camera.localRotation.eulerAngles.z, 30, 60);
    GameObject.Find("/Level").GetComponent<WorldBindingLevelPart>().carShakeSound = Scenes.rockSound;
    // Right after gotForce, a velocity change plays no shake sound. Ten frames later, reversing
    // from +30 to -30 plays the shake sound at full volume.
    level.gotForce();
    level.car.body.velocity = new Vector2(30, 0);
    Assert.Empty(sounds(Engine.step));
    steps(10);
    level.car.body.velocity = new Vector2(-30, 0);
    Assert.Equal(new[] { "rock hit 1.00" }, sounds(Engine.step));
  }

  [Fact]
  public void J5_coinsCountOnceAndStarsAddUp() {
    start();
    var level = pick(0);
    var coin = GameObject.Find("/Level/Coin").GetComponent<Collider2D>();
    // Two trigger enters with the same coin give one sound and one counted coin.
    Assert.Equal(new[] { "coin 1.00" }, sounds(() => {
      level.car.OnTriggerEnter2D(coin);
      level.car.OnTriggerEnter2D(coin);
    }));
    Assert.Equal((1u, 1), (level.getCollectable(Collectible.COINS).value, game.coins.coins));
    actions.gas.setValue(1);
    run(() => level.playState.value != PlayState.PLAYING);
    // Driving to the end collects a second coin, making 2, and earns one achievement star.
    Assert.Equal((2u, 2, 1), (level.getCollectable(Collectible.COINS).value, game.coins.coins, level.achievementStars.value));
    Assert.NotSame(level.getCollectable(Collectible.HEALTH), level.getCollectable(Collectible.AMMO));
    Assert.Throws<ArgumentOutOfRangeException>(() => level.getCollectable((Collectible) 9));
  }

  [Fact]
  public void J6_theFinishReportsOnceAfterTheDelay() {
    start();
    var results = new List<LevelCompletedData>();
    var level = pick(0, results);
    actions.gas.setValue(1);
    run(() => level.playState.value == PlayState.FINISHED);
    // The time label shows levelPlayTime with two decimals followed by " s".
    Assert.Equal($"{level.levelPlayTime:F2} s", GameObject.Find(ui + "Time").GetComponent<Text>().text);
    var finishedAt = Time.frameCount;
    run(() => results.Any());
    // The result arrives about 30 frames (0.5 s) after FINISHED, allowing one frame either way.
    Assert.InRange(Time.frameCount - finishedAt, 29, 31);
    var result = results.Single();
    // Without a cargo checker on the car, coinMultiplier is none.
    Assert.Equal((true, 1, 20f, F.none<float>(), PlayState.WON), (result.won, result.achievedStars, result.maxCarSpeed, result.coinMultiplier, level.playState.value));
    Assert.InRange(result.distance, 20, 30);
  }

  [Fact]
  public void J6_aLostCargoAndTheRCPlaceGoIntoTheResult() {
    start(Scenes.playUI<RCPlayUI>());
    // The cargo child is placed at (5,0) on the car prefab before start builds the level. With the
    // RC UI, the result carries multiplier 0.5 and finish place 1.
    var cargo = Editor.make("Cargo", new Vector3(5, 0), Scenes.car.transform);
    Scenes.car.gameObject.AddComponent<CargoDeliveryChecker>().set("cargo", cargo.transform);
    var results = new List<LevelCompletedData>();
    pick(0, results);
    actions.gas.setValue(1);
    run(() => results.Any());
    Assert.Equal((0.5f.some(), new FinishPlace(1).some()), (results[0].coinMultiplier, results[0].finishPlace));
  }

  [Fact]
  public void J7_fallingUnderTheDeathLineOffersARevive() {
    start();
    Editor.make("Cargo", parent: Scenes.car.transform);
    Scenes.car.gameObject.AddComponent<CargoDeliveryChecker>().set("cargo", Scenes.car.transform.Find("Cargo"));
    var results = new List<LevelCompletedData>();
    var level = pick(1, results);
    var cargo = level.car.GetComponent<CargoDeliveryChecker>();
    actions.gas.setValue(1);
    run(() => level.playState.value == PlayState.REVIVING);
    // Cargo is displaced while the revive popup is up and time is stopped. Watching the ad still
    // reports hasCargo true, puts the car at (22,30) and restores timeScale to 1.
    level.car.transform.Find("Cargo").localPosition = new Vector3(9, 0);
    Assert.Equal(0, Time.timeScale);
    tap(popup + "Watch");
    Assert.Equal((PlayState.PLAYING, new Vector2(22, 30), 1f, true), (level.playState.value, level.car.body.position, Time.timeScale, cargo.hasCargo));
    // Losing again after a revive offers the popup a second time, and Decline then reports a
    // single lost result.
    level.car.lost = true;
    Engine.step();
    Assert.Equal(PlayState.REVIVING, level.playState.value);
    tap(popup + "Decline");
    Engine.step();
    Assert.False(results.Single().won);
  }

  [Fact]
  public void J7_withoutAPopupOrValidRevivePointsDeathLosesOnce() {
    // Three setups, each run against a fresh game: the car cannot revive, the level has no revive
    // points, or both points are the level's own transform. Every case loses within two frames,
    // reports once and never stops time.
    foreach (var setup in new Action[] {
      () => Scenes.car.canRevive = false,
      () => SceneManager.register(Scenes.level1, () => Scenes.level().set("revivePoints", new Transform[0])),
      () => SceneManager.register(Scenes.level1, () => {
        var level = Scenes.level();
        level.set("revivePoints", new[] { level.transform, level.transform });
      })
    }) {
      start();
      setup();
      var results = new List<LevelCompletedData>();
      var level = pick(0, results);
      level.car.lost = true;
      steps(2);
      Assert.Equal(PlayState.LOST, level.playState.value);
      Assert.False(results.Single().won);
      Assert.Equal(1, Time.timeScale);
    }
  }

  [Fact]
  public void J8_collisionsSurfacesAndPositionsGiveTheSoundsVolume() {
    start();
    Assert.Contains("start 1.00", sounds(() => pick(0)));
    var level = game.level.@get;
    var rock = GameObject.Find("/Level/Rock").GetComponent<Collider2D>();
    string[] hit(float speed, float bounciness = 0) => sounds(() => {
      rock.sharedMaterial = new PhysicsMaterial2D { bounciness = bounciness };
      level.car.OnCollisionEnter2D(new Collision2D(rock, null, new Vector2(speed, 0)));
    });
    // Speed 1.9 is silent, speed 4 plays at 0.50, and speed 6 on a surface with bounciness 0.5
    // also plays at 0.50.
    Assert.Empty(hit(1.9f));
    Assert.Equal(new[] { "rock hit 0.50" }, hit(4));
    Assert.Equal(new[] { "rock hit 0.50" }, hit(6, 0.5f));
    var rolling = new List<AudioSource>();
    level.car.gameObject.GetComponentsInChildren(true, rolling);
    Assert.True(rolling.Single(s => s.clip?.name == "rock roll").isPlaying);
    // When the hit body carries its own SoundOnCarCollision, that sound plays instead of the rock
    // hit.
    rock.gameObject.AddComponent<Rigidbody2D>().gameObject.AddComponent<SoundOnCarCollision>().sound = Scenes.startSound;
    Assert.Equal(new[] { "start 1.00" }, sounds(() => level.car.OnCollisionEnter2D(new Collision2D(rock, rock.GetComponent<Rigidbody2D>(), new Vector2(12, 0)))));
    var lp = GameObject.Find("/Level").GetComponent<WorldBindingLevelPart>();
    // With distance attenuation on and a curve falling linearly from 1 to 0, a rock sound 15 units
    // right of the camera plays at 0.50.
    lp.useSoundEffectPlayerDistance = true;
    lp.soundDistanceCurve = AnimationCurve.Linear(0, 1, 1, 0);
    Assert.Equal(new[] { "rock hit 0.50" }, sounds(() => SoundEffectPlayer.play(Scenes.rockSound, level.camera.transform.position + new Vector3(15, 0))));
  }

  [Fact]
  public void J9_theUIsTypePicksItsInitInOrder() {
    // The setup changes the car prefab before pick builds the level.
    Type initOf(PlayUI ui, Action<BaseCar> setup = null) {
      start(ui);
      setup?.Invoke(Scenes.car);
      return pick(0).playUIInit.GetType();
    }
    Assert.Equal(typeof(StandardPlayUI.Init), initOf(Scenes.playUI<TankPlayUI>()));
    // The cannon-tilt init is chosen only when the car has a CarProjectileBinding child, while the
    // tank and Minecraft UIs fall back to the standard init.
    Assert.Equal(typeof(TankCannonTiltPlayUI.Init), initOf(Scenes.playUI<TankCannonTiltPlayUI>(),
      car => Editor.make("Cannon", parent: car.transform).AddComponent<CarProjectileBinding>()));
    Assert.Equal(typeof(StandardPlayUI.Init), initOf(Scenes.playUI<MinecraftPlayUI>()));
    Assert.Equal(typeof(RCPlayUI.Init), initOf(Scenes.playUI<RCPlayUI>()));
    Assert.Throws<Exception>(() => initOf(Editor.make("Other UI").AddComponent<UnknownUI>()));
  }

  [Fact]
  public void J9_backGoesToTheRevivePopupFirstThenThePause() {
    start();
    var level = pick(0);
    // The first back pauses and sets timeScale to 0, and the second resumes.
    press(actions.back);
    Assert.Equal((PlayUI.PauseState.Paused, 0f), (level.pauseState.value, Time.timeScale));
    press(actions.back);
    level.car.lost = true;
    Engine.step();
    // With the revive popup open, back ends the level as LOST instead of pausing.
    press(actions.back);
    Assert.Equal((PlayState.LOST, PlayUI.PauseState.Playing, 1f), (level.playState.value, level.pauseState.value, Time.timeScale));
  }

  [Fact]
  public void J10_leavingALevelCleansUp() {
    start();
    // Kept so the test can check that leaving restores the same volume function.
    var volume = SoundEffectPlayer.volumeFromPosition;
    var level = pick(0);
    var playUI = GameObject.Find(ui + "Time").transform.parent.gameObject;
    // A zero-duration offset applied in one frame. Home must reset the rotation, destroy the play
    // UI, switch to the "Empty" scene and unregister the PlayScreen console commands.
    level.setRotationOffset(new Vector3(0, 0, 45), 0, Ease.Linear);
    Engine.step();
    tap(ui + "Home");
    Assert.Equal(Quaternion.identity, level.camera.transform.localRotation);
    Assert.False(playUI);
    Assert.Equal("Empty", SceneManager.GetActiveScene().name);
    Assert.True(instance.isNone);
    Assert.Same(volume, SoundEffectPlayer.volumeFromPosition);
    DConsole.instance.show();
    Assert.Throws<KeyNotFoundException>(() => DConsole.instance.run("PlayScreen", "Finish"));
  }

  [Fact]
  public void J11_consoleCommandsAndShortcutsEndTheLevel() {
    LevelCompletedData viaConsole(PlayUI ui, string command) {
      start(ui);
      var results = new List<LevelCompletedData>();
      pick(0, results);
      DConsole.instance.show();
      DConsole.instance.run("PlayScreen", command);
      return results.Single();
    }
    var finish = viaConsole(null, "Finish");
    // The Finish command reports a win with a fixed avgFps of 100 and distance of 10000.
    Assert.Equal((true, 100f, 10000f), (finish.won, finish.avgFps, finish.distance));
    Assert.Equal(new FinishPlace(3), viaConsole(Scenes.playUI<RCPlayUI>(), "Finished 3 place").finishPlace.@get);

    start();
    TestingShortcuts.enabled = true;
    var level = pick(0);
    // With shortcuts enabled, A drives the car, G forces a revive state within two frames, and F
    // wins after the revive.
    Input.keysDown.Add(KeyCode.A);
    steps(30);
    Assert.True(level.car.body.position.x > 1);
    Input.keysDown.Add(KeyCode.G);
    steps(2);
    Assert.Equal(PlayState.REVIVING, level.playState.value);
    tap(popup + "Watch");
    Input.keysDown.Add(KeyCode.F);
    Engine.step();
    Assert.Equal(PlayState.WON, level.playState.value);
  }

  [Fact]
  public void J16_theGameLoopRecordsResultsAndReturnsToTheLevelSelect() {
    start();
    var first = pick(0);
    // Restart builds a new level object in place of the first.
    tap(ui + "Restart");
    Assert.NotSame(first, game.level.@get);
    actions.gas.setValue(1);
    run(() => game.level.isNone);
    pick(1);
    tap(ui + "Home");
    Assert.True(game.level.isNone && game.levelSelect.gameObject.activeSelf);
    // Only the completed level 0 run records stars, and its two coins make up the total, since
    // leaving level 1 through Home adds nothing.
    Assert.Equal((1, 2), (game.worldModel.finishedStars.Single(kv => kv.Key == new LevelId(0)).Value, game.coins.coins));
  }
}
