/*
 * Holds inspector-set grid settings and a crafting table, and packs the numeric settings with
 * caller-supplied trackers into BlockGridManager's argument object.
 */
using System;
using System.Runtime.CompilerServices;
using com.beltelor.LORVARELLib.Data;
using JetBrains.Annotations;
using UnityEngine;

namespace Code.Blocks {
  [System.Serializable]
  public class BlockGridManagerParameters {
    [SerializeField] private float _blockWidth = 5;
    [SerializeField] private float _blockHeight = 5;
    /// <summary>
    /// With these defaults liquid moves every 0.1 s and sand every 0.2 s, so liquid steps twice as
    /// often as sand.
    /// </summary>
    [SerializeField] private float _liquidMoveTickSeconds = 0.1f;
    [SerializeField] private float _sandMoveTickSeconds = 0.2f;
    [SerializeField, NotNull] private BlocksCraftingTable _craftingTable;

    /// <summary>
    /// Each tracker left null falls back to the static instances of its type; creature spawners
    /// pass through unchanged.
    /// </summary>
    public BlockGridManager.BlockGridManagerArgs args(
      CreatureSpawner[] creatureSpawners,
      ActiveInstanceTracker<Block> blockInstances = null,
      ActiveInstanceTracker<BlackHole> blackholeInstances = null,
      ActiveInstanceTracker<BlockStream> blockStreamInstances = null
    ) => new BlockGridManager.BlockGridManagerArgs(
      _blockWidth, _blockHeight, _liquidMoveTickSeconds, _sandMoveTickSeconds, creatureSpawners,
      blockInstances ?? Block.instances,
      blackholeInstances ?? BlackHole.instances,
      blockStreamInstances ?? BlockStream.instances
    );

    public BlocksCraftingTable craftingTable => _craftingTable;
  }
}
