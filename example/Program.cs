using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code;
using com.beltelor.LORVARELGame.Components.Controller;
using UnityEngine;
using UnityEngine.UI;
using static Assets.Code.Screens.PlayScreen;

namespace Example {
  /// <summary>A session by device input and frames; prints what the game reports.</summary>
  public static class Program {
    static Main game;

    public static void Main() {
      var actions = InputController.playerActions;
      Scenes.register();
      game = Scenes.start();
      var level = pick(0);
      level.getCollectable(Collectible.COINS).subscribe(n => say($"coins collected: {n}"));
      level.achievementStars.subscribe(n => say($"stars: {n}"));
      actions.gas.setValue(1);
      var sounds = 0;
      // The loop ends once the level is left; finishing completes `finished`, and Main records the
      // result and leaves the level.
      while (game.level.isSome) {
        Engine.step();
        // Only the one-shots played since the last frame are printed; `sounds` counts those
        // already printed.
        foreach (var (clip, volume) in AudioSource.oneShots.Skip(sounds)) say($"sound: {clip.name} at volume {volume:F2}");
        // The count is taken after printing, so each sound is printed exactly once.
        sounds = AudioSource.oneShots.Count;
      }
      say($"coins: {game.coins.coins}; finished levels (stars): {string.Join(", ", game.worldModel.finishedStars.Select(kv => $"{kv.Key.index + 1} ({kv.Value})"))}");

      level = pick(1);
      var pieces = new List<Transform>();
      GameObject.Find("/Level/Backgrounds").GetComponentsInChildren(true, pieces);
      // Skip(1) drops the Backgrounds transform itself, which GetComponentsInChildren lists first,
      // leaving only the pieces.
      say($"blocks joined, backgrounds at: {string.Join(" ", pieces.Skip(1).Select(p => p.position))}");
      run(() => level.playState.value == PlayState.REVIVING);
      say($"revive popup, time scale {Time.timeScale}; tap on Watch");
      tap("/Main/Play Screen/Revive/Revive Popup(Clone)/Watch");
      say($"revived at {level.car.body.position}, time scale {Time.timeScale}");
      actions.gas.setValue(0);
      actions.tilt.setValue(1);
      for (var i = 0; i < 45; i++) Engine.step();
      actions.tilt.setValue(0);
      say($"car turned to {level.car.body.transform.rotation.eulerAngles.z:F0} degrees");
      run(() => level.playState.value == PlayState.REVIVING);
      say("revive popup; press back");
      actions.back.setValue(1);
      run(() => game.level.isNone);
      say($"level select shown: {game.levelSelect.gameObject.activeSelf}; finished levels: {game.worldModel.finishedStars.Count}");
    }

    static Init.LevelInit pick(int index) {
      say($"level select shown: {game.levelSelect.gameObject.activeSelf}; tap on level {index + 1}");
      tap($"/Main/Level Select/Level {index + 1}");
      // Read straight after the tap, so this relies on the tap having started the level.
      var level = game.level.__unsafeGetValue;
      level.playState.subscribe(s => say($"state: {s}, car at {level.car.body.position}"));
      level.finished.onComplete(r => say($"finished: {r}"));
      return level;
    }

    static void tap(string button) => GameObject.Find(button).GetComponent<Button>().onClick.Invoke();

    static void run(Func<bool> until) {
      // The condition is checked before each step, and the loop stops after at most 3600 frames
      // even if it never holds.
      for (var i = 0; i < 3600 && !until(); i++) Engine.step();
    }

    static void say(string line) => Console.WriteLine($"[frame {Time.frameCount}] {line}");
  }
}
