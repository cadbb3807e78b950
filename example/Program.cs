using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code;
using Assets.Code.Screens;
using Assets.Code.Screens.Bindings;
using com.beltelor.LORVARELGame.Components.Controller;
using UnityEngine;
using UnityEngine.UI;

namespace Example {
  /// <summary>The engine's part of a short session: device input and frames, and what the game reports.</summary>
  public static class Program {
    static Main game;
    static readonly InputController.PlayerActions actions = InputController.playerActions;

    public static void Main() {
      Scenes.register();
      game = Scenes.start();
      Engine.step();
      say($"level select shown: {game.levelSelect.gameObject.activeSelf}");

      pick(0);
      actions.gas.setValue(1);
      var sounds = 0;
      var level = game.level.__unsafeGetValue;
      level.getCollectable(PlayScreen.Collectible.COINS).subscribe(n => say($"coins collected: {n}"));
      level.achievementStars.subscribe(n => say($"stars: {n}"));
      level.playState.subscribe(s => say($"state: {s}, car x = {level.car.body.position.x:F1}"));
      level.finished.onComplete(r => say($"finished: {r}"));
      while (game.level.isSome) {
        Engine.step();
        foreach (var (clip, volume) in AudioSource.oneShots.Skip(sounds)) say($"sound: {clip?.name} at volume {volume:F2}");
        sounds = AudioSource.oneShots.Count;
      }
      actions.gas.setValue(0);
      say($"back on the level select: {game.levelSelect.gameObject.activeSelf}; finished levels (stars): " +
          $"{string.Join(", ", game.worldModel.finishedStars.Select(kv => $"{kv.Key.index + 1} ({kv.Value})"))}; coins: {game.coins.coins}");

      pick(1);
      level = game.level.__unsafeGetValue;
      var pieces = new List<Transform>();
      GameObject.Find("/Level/Backgrounds").GetComponentsInChildren(true, pieces);
      say($"block level joined, backgrounds at: {string.Join(" ", pieces.Skip(1).Select(p => $"({p.position.x:F0},{p.position.y:F0})"))}");
      level.playState.subscribe(s => say($"state: {s}, car at ({level.car.body.position.x:F1}, {level.car.body.position.y:F1})"));
      level.finished.onComplete(r => say($"finished: {r}"));
      actions.gas.setValue(1);
      run(() => level.playState.value == PlayScreen.PlayState.REVIVING);
      say($"revive popup shown: {popup().gameObject.activeSelf}, time scale {Time.timeScale}; tap on Watch");
      tap(popup().transform.Find("Watch").GetComponent<Button>());
      Engine.step();
      say($"revived at ({level.car.body.position.x:F1}, {level.car.body.position.y:F1}), time scale {Time.timeScale}");
      actions.gas.setValue(0);
      actions.tilt.setValue(1);
      for (var i = 0; i < 45; i++) Engine.step();
      actions.tilt.setValue(0);
      say($"car tilted to {level.car.body.transform.rotation.eulerAngles.z:F0} degrees");
      run(() => level.playState.value == PlayScreen.PlayState.REVIVING);
      say($"revive popup shown: {popup().gameObject.activeSelf}; pressing back");
      actions.back.setValue(1);
      run(() => game.level.isNone);
      actions.back.setValue(0);
      say($"back on the level select: {game.levelSelect.gameObject.activeSelf}; finished levels: {game.worldModel.finishedStars.Count}");
    }

    static RevivePopupBinding popup() => GameObject.Find("/Main/Play Screen/Revive").GetComponentInChildren<RevivePopupBinding>();

    static void pick(int index) {
      say($"tap on level {index + 1}");
      tap(GameObject.Find($"/Main/Level Select/Level {index + 1}").GetComponent<Button>());
      Engine.step();
    }

    static void tap(Button button) => button.onClick.Invoke();

    static void run(Func<bool> until) {
      for (var i = 0; i < 3600 && !until(); i++) Engine.step();
    }

    static void say(string line) => Console.WriteLine($"[frame {Time.frameCount}] {line}");
  }
}
