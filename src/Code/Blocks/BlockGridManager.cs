/*
 * Maps integer grid cells to blocks, one block per cell, and converts between world and grid
 * positions using the block size. The constructor places each tracked block in the cell nearest
 * its position and passes it the manager. Placing into a taken cell is refused and leaves the
 * block where it was.
 */
using System.Collections.Generic;
using com.beltelor.LORVARELLib.Data;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Extensions;
using UnityEngine;

namespace Code.Blocks {
  public class BlockGridManager {
    public record BlockGridManagerArgs(
      float blockWidth, float blockHeight, float liquidMoveTickSeconds, float sandMoveTickSeconds,
      CreatureSpawner[] creatureSpawners, ActiveInstanceTracker<Block> blockInstances,
      ActiveInstanceTracker<BlackHole> blackholeInstances, ActiveInstanceTracker<BlockStream> blockStreamInstances
    );

    public readonly BlockGridManagerArgs args;
    readonly Dictionary<Point2D, Block> cells = new Dictionary<Point2D, Block>();

    /// <summary>Every tracked block goes to the cell under it.</summary>
    public BlockGridManager(BlockGridManagerArgs args) {
      this.args = args;
      foreach (var block in args.blockInstances) {
        addBlockToGrid(worldToGridPos(block.transform.position), block);
        block.blockAddedToManager(this);
      }
    }

    public Point2D worldToGridPos(Vector3 position) =>
      new Point2D(Mathf.RoundToInt(position.x / args.blockWidth), Mathf.RoundToInt(position.y / args.blockHeight));

    public Vector3 gridToWorldPos(Point2D position) =>
      new Vector3(position.x * args.blockWidth, position.y * args.blockHeight);

    public bool isPositionTaken(Point2D position) => cells.ContainsKey(position);
    public Option<Block> getBlock(Point2D position) => cells.get(position);
    public void removeBlock(Point2D position) => cells.Remove(position);

    public bool addBlockToGrid(Point2D position, Block block) {
      if (isPositionTaken(position)) return false;
      cells[position] = block;
      // Keeps the block's own z, so only x and y snap to the cell.
      block.transform.position = gridToWorldPos(position).withZ(block.transform.position.z);
      block.setOrderInLayer(position);
      return true;
    }
  }
}
