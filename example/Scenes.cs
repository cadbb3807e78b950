using Assets.Code;
using Assets.Code.Screens;
using Assets.Code.Screens.Bindings;
using Assets.Code.Screens.Forwarded;
using Assets.Code.Screens.PlayUI;
using Assets.Code.Screens.ScreenElements;
using Assets.Code.Screens.play;
using Assets.Code.Endless;
using Assets.Code.Models;
using Assets.Code.Utils;
using Assets.modules.module_sounds;
using Code.LevelBlocks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Example.Editor;

namespace Example {
  /// <summary>What the game's scenes and prefabs hold, set as the editor would.</summary>
  public static class Scenes {
    /// <summary>
    /// These paths are the keys that SceneManager.register and LevelData use, so the same string
    /// must appear in both.
    /// </summary>
    public const string main = "Assets/Scenes/Main.unity", level1 = "Assets/Scenes/Level1.unity",
      blockLevel = "Assets/Scenes/BlockLevel.unity", flat = "Assets/Blocks/Flat.unity", hill = "Assets/Blocks/Hill.unity";
    public static readonly Sprite rock = new Sprite { name = "rock" };
    public static readonly SoundInfo rockSound = sound<SoundInfo>("rock hit"), startSound = sound<SoundInfo>("start");
    public static readonly ContinuousSoundInfo rockRoll = sound<ContinuousSoundInfo>("rock roll");
    public static WorldBinding world;
    public static BaseCarWithWheels car;
    public static Main game;

    /// <summary>
    /// Each sound gets its own clip, named after the argument; that name is what Program prints for
    /// one-shots.
    /// </summary>
    static A sound<A>(string clip) where A : Object, new() => new A().set("clip", new AudioClip { name = clip });

    /// <summary>Registers the scenes and makes the prefabs. Level 2 joins Flat, Hill (30 higher: the car
    /// falls under its death line) and Flat again.</summary>
    public static void register(PlayUI playUI = null) {
      // With no Play UI given, a StandardPlayUI is built, so `goButtonImage` is set.
      world = new WorldBinding { playUIPrefab = playUI ?? Scenes.playUI<StandardPlayUI>(), carZ = -1 };
      var levels = new[] {
        new WorldModel.LevelData { scene = level1 },
        new WorldModel.LevelData {
          scene = blockLevel,
          blocks = new WorldModel.BlockLevelData { levelData = new[] { part(flat, 0), part(hill, 30), part(flat, -30) } }
        }
      };
      // The popup and its Watch and Decline buttons keep these names because Program taps the
      // instance at "/Main/Play Screen/Revive/Revive Popup(Clone)/Watch".
      var popup = make("Revive Popup");
      popup.AddComponent<RevivePopupBinding>().set("watchAd", button("Watch", popup)).set("decline", button("Decline", popup));
      car = make("Car").AddComponent<BaseCarWithWheels>();
      // The engine sound and the body sit on the car object itself; CarAudioPlayer plays this
      // AudioSource.
      car.set("engineSound", car.gameObject.AddComponent<AudioSource>()).body = car.gameObject.AddComponent<Rigidbody2D>();
      // Without a collider the car gets no trigger or collision callbacks, so it could neither
      // finish nor collect.
      car.gameObject.AddComponent<Collider2D>();
      var terrain = make("Terrain");
      SceneManager.register(GeneratedBuildInfo.emptyScene, () => { });
      SceneManager.register(main, () => mainScene(levels, popup.GetComponent<RevivePopupBinding>(), car));
      SceneManager.register(level1, () => level());
      // Passing terrain gives the level a Backgrounds object instead of the coins, star, rock and
      // finish.
      SceneManager.register(blockLevel, () => level(terrain));
      SceneManager.register(flat, () => block("Flat"));
      SceneManager.register(hill, () => block("Hill"));
    }

    static WorldModel.BlockPart part(string scene, float rise) =>
      new WorldModel.BlockPart { scenePath = scene, offset = new Vector2(0, rise) };

    /// <summary>Loads the main scene and runs its first frame.</summary>
    public static Main start() {
      SceneManager.LoadScene(main);
      // The step runs Main.Start; `game` itself is set when the main scene's builder runs on load.
      Engine.step();
      return game;
    }

    static Button button(string name, GameObject parent) => make(name, parent: parent.transform).AddComponent<Button>();

    public static A playUI<A>() where A : PlayUI {
      var ui = make("Play UI");
      var binding = ui.AddComponent<A>().set("home", button("Home", ui)).set("restart", button("Restart", ui))
        .set("timeText", make("Time", parent: ui.transform).AddComponent<Text>());
      // Only StandardPlayUI has a go button image; other Play UI types skip it.
      if (binding is StandardPlayUI standard) standard.goButtonImage = make("Go", parent: ui.transform).AddComponent<Image>();
      return binding;
    }

    static void mainScene(WorldModel.LevelData[] levels, RevivePopupBinding popup, BaseCar car) {
      var root = make("Main");
      var camera = make("Main Camera", new Vector3(0, 0, -10), root.transform);
      // The tag is what makes Unity's Camera.main return this camera.
      camera.tag = "MainCamera";
      var levelSelect = make("Level Select", parent: root.transform);
      var panel = make("Panel", parent: levelSelect.transform).AddComponent<LevelSelectPanelBase>()
        .set("levelButtons", new[] { button("Level 1", levelSelect), button("Level 2", levelSelect) });
      var play = make("Play Screen", parent: root.transform);
      var playScreen = play.AddComponent<PlayScreen>()
        .set("distanceText", make("Distance", parent: play.transform).AddComponent<Text>())
        .set("playUIParent", make("UI", parent: play.transform).transform)
        .set("reviveParent", make("Revive", parent: play.transform).transform)
        .set("coinAudio", new Audio { clip = new AudioClip { name = "coin" } });
      game = root.AddComponent<Main>()
        .set("levelSelectScreen", levelSelect.AddComponent<LevelSelectScreen>().set("levelSelectPanel", panel))
        .set("playScreen", playScreen)
        .set("mainCamera", camera.AddComponent<Camera>())
        .set("canvasCamera", make("Canvas Camera", parent: root.transform).AddComponent<Camera>())
        .set("revivePopup", popup)
        .set("carPrefab", car)
        .set("world", world)
        .set("levels", levels);
    }

    /// <summary>The level with its sounds; without terrain: start, coins, star, rock, finish, revive points.</summary>
    public static Level level(GameObject terrain = null) {
      var root = make("Level");
      var sounds = root.AddComponent<WorldBindingLevelPart>();
      sounds.startSound = startSound;
      sounds.hitSoundData = new[] { new WorldBindingLevelPart.SpriteSound<SoundInfo> { sprite = rock, sound = rockSound } };
      sounds.driveSoundData = new[] { new WorldBindingLevelPart.SpriteSound<ContinuousSoundInfo> { sprite = rock, sound = rockRoll } };
      if (terrain != null) {
        // Program looks this object up as "/Level/Backgrounds".
        make("Backgrounds", parent: root.transform).AddComponent<BlockLevelBackgroundTerrains>().set("terrainPrefab", terrain);
        return root.AddComponent<Level>().set("worldBindingLp", sounds);
      }
      make("Start Position", parent: root.transform);
      // Coins at x 5 and 7 carry Tags.coin so they count as collectables.
      foreach (var x in new[] { 5, 7 }) trigger("Coin", x, root).tag = Tags.coin;
      trigger("Star", 10, root).AddComponent<AchievementStar>();
      // BaseCar.OnTriggerEnter2D finishes on exactly this tag.
      trigger("Finish", 20, root).tag = "Finish";
      var rockObject = make("Rock", new Vector3(14, 0), root.transform);
      rockObject.AddComponent<Collider2D>();
      // The rock uses the same sprite as the sound data, so touching it matches both hit and drive
      // sounds.
      rockObject.AddComponent<SpriteRenderer>().sprite = rock;
      return root.AddComponent<Level>().set("worldBindingLp", sounds)
        .set("revivePoints", new[] { make("Revive 1", parent: root.transform).transform, make("Revive 2", new Vector3(10, 0), root.transform).transform });
    }

    static GameObject trigger(string name, float x, GameObject parent) {
      var go = make(name, new Vector3(x, 0), parent.transform);
      // Triggers reach OnTriggerEnter2D rather than the car's collisions.
      go.AddComponent<Collider2D>().isTrigger = true;
      return go;
    }

    /// <summary>A block scene: one inactive object, 20 long, with an enemy biker.</summary>
    static void block(string name) {
      var root = make(name);
      var binding = root.AddComponent<LevelBlockBinding>();
      binding.startPos = make("Start", parent: root.transform).transform;
      // End at x 20 makes the block 20 long.
      binding.endPos = make("End", new Vector3(20, 0), root.transform).transform;
      binding.spawnPos = make("Spawn", new Vector3(2, 0), root.transform).transform;
      // The biker is a BaseCar child, so LevelBlockBinding.destroyEnemyBikers finds it.
      make("Biker", new Vector3(10, 0), root.transform).AddComponent<BaseCar>();
      // The block stays inactive until LevelBlockBinding.activate.
      root.SetActive(false);
    }
  }
}
