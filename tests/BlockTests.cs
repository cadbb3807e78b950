using System;
using System.Collections.Generic;
using System.Linq;
using Assets.modules.code_events.Events;
using Code.Blocks;
using Code.configuration;
using com.beltelor.LORVARELLib.Data;
using com.beltelor.LORVARELLib.Extensions;
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BlockTests {
  static readonly BlockType sand = new BlockType(), stone = new BlockType();

  /// <summary>Loads a scene holding what the builder makes.</summary>
  static void scene(Action build) {
    SceneManager.register("Blocks", build);
    SceneManager.LoadScene("Blocks");
  }

  static Block block(Vector3 position, Action<Block> setup = null) {
    var go = Editor.make("Block", position);
    var sprites = Editor.make("Sprites", position, go.transform);
    var block = go.AddComponent<Block>()
      .set("_blockType", sand)
      .set("_spritesParent", sprites.transform)
      .set("_spriteRenderers", new[] { sprites.AddComponent<SpriteRenderer>() });
    setup?.Invoke(block);
    return block;
  }

  static BlockGridManager grid() => new BlockGridManager(new BlockGridManagerParameters().args(new CreatureSpawner[0]));

  static UnityOptionBlockEffect effect(float duration) {
    var prefab = Editor.make("Effect").AddComponent<BlockEffect>();
    prefab.duration = duration;
    return (UnityOptionBlockEffect) new UnityOptionBlockEffect().set("isSome", true).set("_value", prefab);
  }

  static int count(Action invoke, CodeEvent evt) {
    var n = 0;
    using (MoveCameraOffsetOverTime.onEvent_.subscribe(e => { if (e == evt) n++; })) invoke();
    return n;
  }

  static int effects() => SceneManager.GetActiveScene().findObjectsOfTypeAll<BlockEffect>().Count();

  [Fact]
  public void interactionFiresOnItsSideAndTypeOnceAFrame() {
    var evt = new MoveCameraOffsetOverTime();
    var fx = effect(1);
    Block b = null;
    scene(() => b = block(Vector3.zero, bl => {
      var interaction = Activator.CreateInstance(typeof(Block).GetNestedType("Interaction", System.Reflection.BindingFlags.NonPublic), true)
        .set("_interactionSide", Block.InteractionSide.Top | Block.InteractionSide.Left)
        .set("_evt", new CodeEvent[] { evt }).set("types", new[] { stone }).set("_effect", fx);
      var array = Array.CreateInstance(interaction.GetType(), 1);
      array.SetValue(interaction, 0);
      bl.set("interactions", array);
    }));
    Engine.step();
    Assert.Equal(0, count(() => b.interactWith(stone, Block.InteractionSide.Bottom), evt));
    Assert.Equal(0, count(() => b.interactWith(sand, Block.InteractionSide.Top), evt));
    Assert.Equal(1, count(() => b.interactWith(stone, Block.InteractionSide.Top), evt));
    Assert.Equal(0, count(() => b.interactWith(stone, Block.InteractionSide.Left), evt));
    Assert.Equal(1, effects());
    Engine.step();
    Assert.Equal(1, count(() => b.interactWith(stone, Block.InteractionSide.Left), evt));
  }

  [Fact]
  public void moveAndSwapKeepTheGridAndSlideTheSprites() {
    Block a = null, b = null;
    scene(() => { a = block(new Vector3(0, 0)); b = block(new Vector3(5, 0)); });
    var g = grid();
    a.moveOrSwap(new Point2D(0, 1), g, 0.5f);
    Assert.False(g.isPositionTaken(new Point2D(0, 0)));
    Assert.Equal(a, g.getBlock(new Point2D(0, 1)).@get);
    Assert.Equal(new Vector3(0, 5), a.transform.position);
    Assert.Equal(new Vector3(0, 0), a.spritesParent.position);
    Assert.True(a.movedThisFrame);

    b.moveOrSwap(new Point2D(0, 1), g, 0.5f);
    Assert.Equal(b, g.getBlock(new Point2D(0, 1)).@get);
    Assert.Equal(a, g.getBlock(new Point2D(1, 0)).@get);
    Assert.Equal(new Vector3(5, 0), b.spritesParent.position);
    for (var i = 0; i < 15; i++) Engine.step();
    var halfway = a.spritesParent.position;
    Assert.True(halfway.x > 0 && halfway.x < 5 && halfway.y > 0 && halfway.y < 5, $"{halfway}");
    for (var i = 0; i < 20; i++) Engine.step();
    Assert.Equal(new Vector3(5, 0), a.spritesParent.position);
    Assert.Equal(new Vector3(0, 5), b.spritesParent.position);
    Assert.False(g.addBlockToGrid(new Point2D(0, 1), a));
  }

  [Fact]
  public void placedBlocksAreSortedToldWhenNothingIsOnTopAndShowTheirEffects() {
    MoveCameraOffsetOverTime bottomFree = new MoveCameraOffsetOverTime(), topFree = new MoveCameraOffsetOverTime(), placed = new MoveCameraOffsetOverTime();
    var fx = effect(0.5f);
    Block bottom = null, top = null;
    scene(() => {
      bottom = block(new Vector3(10, 5), bl => bl.set("noBlockOnTopEvt", new[] { bottomFree }));
      top = block(new Vector3(10, 10), bl => bl.set("noBlockOnTopEvt", new[] { topFree })
        .set("onBlockPlacedEvt", new[] { placed }).set("onPlacedEffect", fx));
    });
    Assert.Equal(new[] { bottom, top }, Block.instances.ToArray());
    var fired = new List<MoveCameraOffsetOverTime>();
    BlockGridManager g;
    using (MoveCameraOffsetOverTime.onEvent_.subscribe(fired.Add)) {
      g = grid();
      Assert.Empty(fired);
      Engine.step();
    }
    Assert.Equal(new[] { topFree }, fired);
    Assert.Equal(3, bottom.spriteRenderers[0].sortingOrder);
    Assert.Equal(4, top.spriteRenderers[0].sortingOrder);

    Assert.Equal(1, count(() => top.invokeOnPlaced(g), placed));
    for (var i = 0; i < 15; i++) Engine.step();
    Assert.True(top.spritesParent.localScale.x > 1.1f, $"{top.spritesParent.localScale}");
    for (var i = 0; i < 20; i++) Engine.step();
    Assert.Equal(Vector3.one, top.spritesParent.localScale);
    Assert.Equal(0, effects());

    top.gameObject.SetActive(false);
    Assert.Equal(new[] { bottom }, Block.instances.ToArray());
  }

  [Fact]
  public void inventoryFullEffectPlaysOncePerItsDuration() {
    Block b = null;
    scene(() => b = block(Vector3.zero));
    var full = Editor.make("Full").AddComponent<BlockEffect>();
    full.duration = 0.5f;
    b.tryToInvokeInventoryIsFullEffect(full);
    b.tryToInvokeInventoryIsFullEffect(full);
    Assert.Equal(1, effects());
    for (var i = 0; i < 20; i++) Engine.step();
    b.tryToInvokeInventoryIsFullEffect(full);
    Assert.Equal(1, effects());
    for (var i = 0; i < 15; i++) Engine.step();
    b.tryToInvokeInventoryIsFullEffect(full);
    Assert.Equal(1, effects());
  }

  [Fact]
  public void gridArgumentsComeFromTheParametersWithTheGivenOrStaticTrackers() {
    var parameters = new BlockGridManagerParameters();
    var own = new ActiveInstanceTracker<Block>();
    var args = parameters.args(new CreatureSpawner[0], own);
    Assert.Equal((5f, 5f, 0.1f, 0.2f), (args.blockWidth, args.blockHeight, args.liquidMoveTickSeconds, args.sandMoveTickSeconds));
    Assert.Same(own, args.blockInstances);
    Assert.Same(BlackHole.instances, args.blackholeInstances);
    Assert.Same(Block.instances, parameters.args(new CreatureSpawner[0]).blockInstances);
  }
}
