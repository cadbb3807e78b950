using System.Linq;
using Assets.Code.Cars.Customizable;
using Assets.Code.Common;
using Assets.Code.Models;
using Assets.Code.Screens;
using Assets.Code.Screens.Bindings;
using Assets.Code.Screens.Events;
using Assets.Code.Screens.Forwarded;
using Assets.Code.Screens.play;
using Assets.modules.screen_controller;
using com.beltelor.LORVARELGame.AdNetworks;
using com.beltelor.LORVARELLib.Data;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Reactive;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.Code {
  /// <summary>The start: makes the screens, shows the level select and plays the picked levels.</summary>
  public class Main : MonoBehaviour {
    [SerializeField] LevelSelectScreen levelSelectScreen;
    [SerializeField] PlayScreen playScreen;
    [SerializeField] Camera mainCamera, canvasCamera;
    [SerializeField] RevivePopupBinding revivePopup;
    [SerializeField] BaseCar carPrefab;
    [SerializeField] WorldBinding world;
    [SerializeField] WorldModel.LevelData[] levels;

    readonly Subject<ScreenEvent> events = new Subject<ScreenEvent>();
    readonly IRxRef<float> backgroundScale = RxRef.a(1f);
    public WorldModel worldModel { get; private set; }
    public GameCoinsModel coins { get; private set; }
    public LevelSelectScreen.Init levelSelect { get; private set; }
    public Option<PlayScreen.Init.LevelInit> level { get; private set; }
    PlayScreen.Init play;
    DefaultScreen shown;
    LevelId levelId;

    public void Start() {
      // Level scenes load in Single mode, which would otherwise unload this object with the main
      // scene.
      DontDestroyOnLoad(gameObject);
      worldModel = new WorldModel(levels);
      coins = new GameCoinsModel();
      levelSelect = levelSelectScreen.createScreen(events, worldModel, canvasCamera, RxRef.a(new ScreenPosition()));
      play = new PlayScreen.Init(
        mainCamera, playScreen, new TagPrefab<RevivePopupBinding> { prefab = revivePopup }.some(), LORVARELAds.init(),
        coins.some(), new CarMaterialFactory(), canvasCamera
      );
      levelSelect.levelStart.subscribe(gameObject, startLevel);
      // Any screen event leaves the current level; only a restart then starts the same level
      // again.
      events.subscribe(gameObject, evt => {
        leaveLevel();
        if (evt is ScreenEventRestartClicked) startLevel(levelId);
      });
      // The play screen stays hidden until a level is shown.
      playScreen.gameObject.SetActive(false);
      show(levelSelect);
    }

    public void Update() {
      // `shown` is set in Start, which Unity runs before this object's first Update.
      if (shown.backAction.WasPressed) shown.handleBack();
    }

    void show(DefaultScreen screen) {
      // The previous screen gets onLeave before the new one becomes active.
      shown?.onLeave();
      shown = screen;
      screen.gameObject.SetActive(true);
    }

    /// <summary>Loads the level's scene, and a block level's block scenes beside it, then plays it.</summary>
    void startLevel(LevelId id) {
      levelId = id;
      var data = worldModel.levels[id.index];
      var blocks = F.opt(data.blocks);
      SceneManager.LoadScene(data.scene);
      // Distinct loads each block scene once even when it repeats; Flat, Hill, Flat loads two
      // scenes.
      foreach (var path in blocks.fold(new string[0], b => b.levelData.Select(p => p.scenePath).Distinct().ToArray()))
        SceneManager.LoadScene(path, LoadSceneMode.Additive);
      var levelInit = new PlayScreen.Init.LevelInit(
        play, carPrefab, F.none<BaseCar.CarLevelInitData>(), world, $"Level {id.index + 1}", id, RxRef.a(false), events,
        blocks, backgroundScale, worldModel.finishedStars.ContainsKey(id)
      );
      level = levelInit.some();
      show(levelInit);
      levelInit.finished.onComplete(result => {
        // The result is recorded before leaving, so the level select sees the new stars.
        worldModel.record(id, result);
        leaveLevel();
      });
    }

    void leaveLevel() {
      // Empty when no level is played, so leaving twice does nothing.
      foreach (var levelInit in level) {
        // The option is cleared before show, which calls the level's onLeave, and before Dispose.
        level = level.none;
        show(levelSelect);
        levelInit.Dispose();
      }
    }
  }
}
