using Code.Blocks;
using Code.configuration;
using com.beltelor.LORVARELLib.Data;

public class BlockTests {
  static readonly BlockType sand = new BlockType(), stone = new BlockType();

  static void scene(Action build) {
    SceneManager.register("Blocks", build);
    SceneManager.LoadScene("Blocks");
  }

  static Block block(Vector3 position) {
    var sprites = Editor.make("Sprites", position, Editor.make("Block", position).transform);
    return sprites.transform.parent.gameObject.AddComponent<Block>().set("_blockType", sand)
      .set("_spritesParent", sprites.transform).set("_spriteRenderers", new[] { sprites.AddComponent<SpriteRenderer>() });
  }

  static UnityOptionBlockEffect effect(float duration) {
    var prefab = Editor.make("Effect").AddComponent<BlockEffect>();
    prefab.duration = duration;
    return new UnityOptionBlockEffect().set("isSome", true).set("_value", prefab);
  }

  static List<MoveCameraOffsetOverTime> fired(Action act) {
    var events = new List<MoveCameraOffsetOverTime>();
    using (MoveCameraOffsetOverTime.onEvent_.subscribe(events.Add)) act();
    return events;
  }

  static int effects() => SceneManager.GetActiveScene().findObjectsOfTypeAll<BlockEffect>().Count();

  [Fact]
  public void J12_anInteractionFiresOnItsSidesAndTypesOnceAFrame() {
    var evt = new MoveCameraOffsetOverTime();
    var interaction = Activator.CreateInstance(typeof(Block).GetNestedType("Interaction", System.Reflection.BindingFlags.NonPublic), true)
      .set("_interactionSide", Block.InteractionSide.Top | Block.InteractionSide.Left)
      .set("_evt", new CodeEvent[] { evt }).set("types", new[] { stone }).set("_effect", effect(1));
    var interactions = Array.CreateInstance(interaction.GetType(), 1);
    interactions.SetValue(interaction, 0);
    Block b = null;
    scene(() => b = block(Vector3.zero).set("interactions", interactions));
    Assert.Empty(fired(() => b.interactWith(stone, Block.InteractionSide.Bottom)));
    Assert.Empty(fired(() => b.interactWith(sand, Block.InteractionSide.Top)));
    Assert.Single(fired(() => {
      b.interactWith(stone, Block.InteractionSide.Top);
      b.interactWith(stone, Block.InteractionSide.Left);
    }));
    Assert.Equal(1, effects());
    Engine.step();
    Assert.Single(fired(() => b.interactWith(stone, Block.InteractionSide.Left)));
  }

  [Fact]
  public void J13_movesAndSwapsKeepTheGridAndSlideTheSprites() {
    Block a = null, b = null;
    scene(() => (a, b) = (block(new Vector3(0, 0)), block(new Vector3(5, 0))));
    var grid = new BlockGridManager(new BlockGridManagerParameters().args(new CreatureSpawner[0]));
    a.moveOrSwap(new Point2D(0, 1), grid, 0.5f);
    Assert.Equal((false, a, new Vector3(0, 5), true), (grid.isPositionTaken(new Point2D(0, 0)), grid.getBlock(new Point2D(0, 1)).@get, a.transform.position, a.movedThisFrame));
    b.moveOrSwap(new Point2D(0, 1), grid, 0.5f);
    Assert.Equal((b, a), (grid.getBlock(new Point2D(0, 1)).@get, grid.getBlock(new Point2D(1, 0)).@get));
    Assert.Equal((new Vector3(0, 5), new Vector3(5, 0)), (a.spritesParent.position, b.spritesParent.position));
    PlayTests.steps(15);
    Assert.InRange(a.spritesParent.position.x, 1, 4);
    PlayTests.steps(20);
    Assert.Equal((new Vector3(5, 0), new Vector3(0, 5)), (a.spritesParent.position, b.spritesParent.position));
    Assert.False(grid.addBlockToGrid(new Point2D(0, 1), a));
  }

  [Fact]
  public void J14_placedBlocksAreSortedToldWhenTheirTopIsFreeAndShowTheirEffects() {
    MoveCameraOffsetOverTime bottomFree = new MoveCameraOffsetOverTime(), topFree = new MoveCameraOffsetOverTime(), placed = new MoveCameraOffsetOverTime();
    var fx = effect(0.5f);
    Block bottom = null, top = null;
    scene(() => {
      bottom = block(new Vector3(10, 5)).set("noBlockOnTopEvt", new[] { bottomFree });
      top = block(new Vector3(10, 10)).set("noBlockOnTopEvt", new[] { topFree }).set("onBlockPlacedEvt", new[] { placed }).set("onPlacedEffect", fx);
    });
    Assert.Equal(new[] { bottom, top }, Block.instances);
    BlockGridManager grid = null;
    Assert.Empty(fired(() => grid = new BlockGridManager(new BlockGridManagerParameters().args(new CreatureSpawner[0]))));
    Assert.Equal(new[] { topFree }, fired(Engine.step));
    Assert.Equal((3, 4), (bottom.spriteRenderers[0].sortingOrder, top.spriteRenderers[0].sortingOrder));
    Assert.Equal(new[] { placed }, fired(() => top.invokeOnPlaced(grid)));
    PlayTests.steps(15);
    Assert.True(top.spritesParent.localScale.x > 1.1f);
    PlayTests.steps(20);
    Assert.Equal((Vector3.one, 0), (top.spritesParent.localScale, effects()));
    top.gameObject.SetActive(false);
    Assert.Equal(new[] { bottom }, Block.instances);

    var full = Editor.make("Full").AddComponent<BlockEffect>();
    full.duration = 0.5f;
    foreach (var (frames, expected) in new[] { (0, 1), (0, 1), (20, 1), (15, 1) }) {
      for (var i = 0; i < frames; i++) Engine.step();
      bottom.tryToInvokeInventoryIsFullEffect(full);
      Assert.Equal(expected, effects());
    }
  }

  [Fact]
  public void J15_theGridIsBuiltFromTheParametersWithTheGivenOrStaticTrackers() {
    var parameters = new BlockGridManagerParameters();
    var own = new ActiveInstanceTracker<Block>();
    var args = parameters.args(new CreatureSpawner[0], own);
    Assert.Equal((5f, 5f, 0.1f, 0.2f), (args.blockWidth, args.blockHeight, args.liquidMoveTickSeconds, args.sandMoveTickSeconds));
    Assert.Equal((own, BlackHole.instances), (args.blockInstances, args.blackholeInstances));
    Block b = null;
    MinecraftLevel level = null;
    scene(() => (b, level) = (block(new Vector3(10, 5)), Editor.make("Level").AddComponent<MinecraftLevel>()));
    Engine.step();
    Assert.Same(b, level.grid.getBlock(new Point2D(2, 1)).@get);
  }
}
