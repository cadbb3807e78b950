using System;
using System.Collections.Generic;
using Assets.Code.Advanced;
using com.beltelor.LORVARELLib.Extensions;
using com.beltelor.LORVARELLib.Functional;
using UnityEngine;

namespace Assets.Code.Models {
  public record struct LevelId(int index);

  public record FinishPlace(uint place);

  public class GameCoinsModel {
    public int coins;
  }

  public record LevelCompletedData(
    bool won, int achievedStars, float time, float avgFps, Option<AdvancedCar.CompletedData> advanced,
    float distance, float maxCarSpeed, Option<FinishPlace> finishPlace, Option<float> coinMultiplier, bool testModeRestart
  );

  /// <summary>The world's levels and which of them were finished, with the best stars.</summary>
  public class WorldModel {
    [Serializable]
    public class BlockPart {
      public string scenePath;
      public Vector2 offset;
    }

    [Serializable]
    public class BlockLevelData {
      public BlockPart[] levelData;
      public bool supportsEnemyBikers;
    }

    /// <summary>A level is its scene; a block level also joins the block scenes of its data.</summary>
    [Serializable]
    public class LevelData {
      public string scene;
      public BlockLevelData blocks;
    }

    public readonly LevelData[] levels;
    public readonly Dictionary<LevelId, int> finishedStars = new Dictionary<LevelId, int>();

    public WorldModel(LevelData[] levels) { this.levels = levels; }

    public void record(LevelId id, LevelCompletedData data) {
      if (data.won) finishedStars[id] = Math.Max(data.achievedStars, finishedStars.get(id).getOrElse(0));
    }
  }
}
