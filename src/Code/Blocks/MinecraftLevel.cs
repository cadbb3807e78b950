using Assets.Code.Screens.play;
using UnityEngine;

namespace Code.Blocks {
  /// <summary>A level of blocks, whose grid is built from its parameters when it starts.</summary>
  public class MinecraftLevel : Level {
    [SerializeField] BlockGridManagerParameters gridParameters;
    [SerializeField] CreatureSpawner[] creatureSpawners;
    public BlockGridManager grid { get; private set; }

    public void Start() => grid = new BlockGridManager(gridParameters.args(creatureSpawners));
  }
}
