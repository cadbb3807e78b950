/*
 * Grid block component that keeps a registry of enabled blocks, fires events and spawns effects
 * when placed, reacts to neighbouring block types through per-side interactions, and moves or
 * swaps itself within a BlockGridManager. moveTo and swap change grid occupancy at once, while the
 * visible motion is a tween on the sprites parent. That tween is stopped whenever a new move
 * starts or the component is disabled. Effects spawned on placement or for a full inventory copy
 * their scale onto the sprites parent every frame. Frame counters limit each interaction to one
 * firing per frame and report whether the block moved this frame.
 */
using System;
using Assets.modules.code_events.Events;
using AdvancedInspector;
using com.beltelor.LORVARELLib.Concurrent;
using com.beltelor.LORVARELLib.Data;
using com.beltelor.LORVARELLib.Extensions;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Tween.fun_tween;
using com.beltelor.LORVARELLib.validations;
using com.beltelor.LORVARELLib.Components.Interfaces;
using JetBrains.Annotations;
using Code.configuration;
using UnityEngine;
using UnityEngine.Serialization;
using System.Linq;

namespace Code.Blocks {
    [SelectionBase]
    public class Block : MonoBehaviour,
        IMB_OnEnable, IMB_OnDisable
    {
        [SerializeField, Tab(Tab.Block), NotNull]
        private BlockType _blockType;
        [UnityEngine.SerializeField, Tab(Tab.References), NotNull, FormerlySerializedAs("spritesParent")]
        private Transform _spritesParent;
        [UnityEngine.SerializeField, Tab(Tab.References), NotNull, FormerlySerializedAs("spriteRenderers"), NonEmpty]
        private SpriteRenderer[] _spriteRenderers;
        [Tab(Tab.Events), SerializeField, CreateDerived] private CodeEvent[] onBlockPlacedEvt = CodeEvent.empty; 
        [Tab(Tab.Events), SerializeField, CreateDerived] private CodeEvent[] noBlockOnTopEvt = CodeEvent.empty;
        [SerializeField, CreateDerived, Tab(Tab.Events), FormerlySerializedAs("onBlockMinedEvent")]
        private CodeEvent[] _onBlockMinedEvent = CodeEvent.empty;

        [SerializeField, Tab(Tab.Effects)]
        private configuration.UnityOptionBlockEffect onPlacedEffect;

        [Tab(Tab.Interactions), SerializeField]
        private Interaction[] interactions;
		
        [NonSerialized] public float damage;

        /// <summary>
        /// Blocks are added in OnEnable and removed in OnDisable, so this holds only enabled
        /// blocks.
        /// </summary>
        public static readonly ActiveInstanceTracker<Block> instances = new ActiveInstanceTracker<Block>();

        /// <summary>
        /// One reaction rule: which sides it listens on, which neighbour types trigger it, and
        /// which events and effects it fires.
        /// </summary>
        [Serializable]
        class Interaction {
            /// <summary>
            /// The default mask covers all four sides.
            /// </summary>
            [UnityEngine.SerializeField, Inspect, AdvancedInspector.Enum(true)]
            [FormerlySerializedAs("interactionSide")]
            private InteractionSide _interactionSide =
                    InteractionSide.Top | InteractionSide.Right | InteractionSide.Bottom | InteractionSide.Left;
            [SerializeField, CreateDerived, NotNull, FormerlySerializedAs("evt")]
            private CodeEvent[] _evt = CodeEvent.empty;
            [SerializeField, FormerlySerializedAs("type")] private BlockType[] types;
            [SerializeField, FormerlySerializedAs("effect")]
            private UnityOptionBlockEffect _effect;

            /// <summary>
            /// Goes false for the rest of the frame once interact has run, so a rule fires at most
            /// once per frame.
            /// </summary>
            public bool canInteract { get { return lastInteractionFrame != Time.frameCount; } }

            /// <summary>
            /// The frame is recorded before the events run. Each effect is spawned unparented at
            /// the block's position.
            /// </summary>
            public void interact(Vector3 blockPosition) {
                lastInteractionFrame = Time.frameCount;
                _evt.invoke();
                foreach (var fx in _effect.value) {
                    Instantiate(fx, blockPosition, Quaternion.identity);
                }
            }

            /// <summary>
            /// Linear scan of the configured types. Returns false when the list is empty.
            /// </summary>
            public bool isItTypeOf(BlockType type) {
                foreach (var blockType in types) {
                    if (blockType == type) return true;
                }

                return false;
            }
            
            public InteractionSide interactionSide { get { return _interactionSide; } }

            private int lastInteractionFrame;
        }
        
        /// <summary>
        /// Bit flags, so a rule can listen on several sides at once: Top|Left is 1 + 8 = 9.
        /// </summary>
        [Flags]
        public enum InteractionSide : byte {
            Top = 1 << 0,
            Right = 1 << 1,
            Bottom = 1 << 2,
            Left = 1 << 3,
        }

        private enum Tab {
            Block,
            References,
            Events,
            Effects,
            Interactions,
        }

        /// <summary>
        /// The base block never reports itself as moving. Subclasses may override this.
        /// </summary>
        public virtual bool isMovingBlock
        {
            get { return false; }
        }

        public void OnEnable() { instances.onEnable(this); }
        
        /// <summary>
        /// Only runs the check when the event has listeners. The check waits one frame. The !this
        /// guard skips it if the block was destroyed in between.
        /// </summary>
        public void blockAddedToManager(BlockGridManager gridManager) {
            if (noBlockOnTopEvt.isSet()) {
                ASync.NextFrame(() => {
                    if (!this) return;
                    if (isBlockOnTopFree(gridManager)) noBlockOnTopEvt.invoke();
                });
            }
        }

        /// <summary>
        /// Stops any running position tween before the block leaves the registry.
        /// </summary>
        public void OnDisable() { 
            stopAnimations();
            instances.onDisable(this);
        }

        private void stopAnimations() {
            // _animation is an Option, so this loop runs zero or one time.
            foreach (var animation in _animation) animation.stop();
        }

        /// <summary>
        /// Cleared while an inventory-full effect plays, so only one plays at a time.
        /// </summary>
        bool _canInvokeInventoryEffect = true;

        /// <summary>
        /// Grid y grows upward here. A block at (3,5) checks whether (3,6) is occupied.
        /// </summary>
        private bool isBlockOnTopFree(BlockGridManager grid) {
            var currentPos = grid.worldToGridPos(transform.position);
            var posOnTop = new Point2D(currentPos.x, currentPos.y + 1);
            return !grid.isPositionTaken(posOnTop);
        }
        
        /// <summary>
        /// Every renderer gets x + y as its sorting order, so (2,3) gives 5. Cells further along
        /// either axis draw on top.
        /// </summary>
        public void setOrderInLayer(Point2D position) {
            var order = position.x + position.y;
            foreach (var renderer in _spriteRenderers) renderer.sortingOrder = order;
        }

        /// <summary>
        /// A rule fires only when its side mask contains side, it lists other, and it has not fired
        /// yet this frame. Several matching rules can each fire once.
        /// </summary>
        public void interactWith(BlockType other, InteractionSide side) {
            foreach (var interaction in interactions) {
                if (interaction.interactionSide.contains(side)) {
                    if (interaction.isItTypeOf(other) && interaction.canInteract) {
                        interaction.interact(transform.position);
                    }
                }
            }
        }

        /// <summary>
        /// Placement effects are parented to the block's transform, unlike interaction effects.
        /// </summary>
        public virtual void invokeOnPlaced(BlockGridManager gridManager) {
            onBlockPlacedEvt.invoke();
            var position = transform.position;
            foreach (var fx in onPlacedEffect.value) {
                initBlockEffect(Instantiate(fx, position, Quaternion.identity, transform), spritesParent);
            }
        }

        /// <summary>
        /// The coroutine runs on the effect, so the scale copying lasts only as long as the
        /// effect's coroutines keep running.
        /// </summary>
        private static void initBlockEffect(BlockEffect effect, Transform spritesParent) {
            var fxTransform = effect.transform;
            effect.StartCoroutine(ASync.everyFrameEnumerator(
                () => spritesParent.localScale = fxTransform.localScale
            ));
        }

        /// <summary>
        /// Restores the flag after the effect's duration. The delay is bound to this block.
        /// </summary>
        public void tryToInvokeInventoryIsFullEffect(BlockEffect inventoryIsFullEffect) {
            if (_canInvokeInventoryEffect) {
                _canInvokeInventoryEffect = false;
                var effect = Instantiate(inventoryIsFullEffect, transform.position, Quaternion.identity);
                initBlockEffect(effect, spritesParent);
                ASync.WithDelay(effect.duration, () => _canInvokeInventoryEffect = true, this);
            }
        }

        /// <summary>
        /// Swaps with an occupant if the target cell has one, otherwise moves. Both use a linear
        /// ease.
        /// </summary>
        public void moveOrSwap(Point2D newPos, BlockGridManager grid, float duration) {
            var block = grid.getBlock(newPos);
            if (block.isSome) {
                swap(block.__unsafeGetValue, grid, duration, Eases.linear);
            }
            else {
                moveTo(newPos, grid, duration, Eases.linear);
            }
        }

        /// <summary>
        /// Set only by moveTo. Swap does not mark either block as moved.
        /// </summary>
        public bool movedThisFrame { get { return lastMoveFrame == Time.frameCount; } }

        /// <summary>
        /// The old cell is derived from transform.position. The grid entry is removed before the
        /// new one is added.
        /// </summary>
        public void moveTo(Point2D newPos, BlockGridManager grid, float duration, Ease ease) {
            lastMoveFrame = Time.frameCount;
            var oldPos = grid.worldToGridPos(transform.position);
            grid.removeBlock(oldPos);
            grid.addBlockToGrid(newPos, this);
            animateVisualPosition(grid, oldPos, newPos, duration, ease);
        }

        Option<TweenManager> _animation;

        /// <summary>
        /// Stops the previous tween first so two tweens never drive the sprites parent together.
        /// The tween runs between the world centres of the two cells.
        /// </summary>
        void animateVisualPosition(BlockGridManager grid, Point2D from, Point2D to, float duration, Ease ease) {
            stopAnimations();
            _animation = spritesParent.transform.tweenPosition(grid.gridToWorldPos(from), grid.gridToWorldPos(to), ease, duration)
                .managed().play().some();
        }

        /// <summary>
        /// Both cells are emptied before either add, so neither add finds its target cell taken.
        /// </summary>
        public void swap(Block other, BlockGridManager grid, float duration, Ease ease) {
            var currentPos = grid.worldToGridPos(transform.position);
            var otherPos = grid.worldToGridPos(other.transform.position);
            grid.removeBlock(currentPos);
            grid.removeBlock(otherPos);
            grid.addBlockToGrid(otherPos, this);
            grid.addBlockToGrid(currentPos, other);
            // Swap visual positions of both blocks
            animateVisualPosition(grid, currentPos, otherPos, duration, ease);
            other.animateVisualPosition(grid, otherPos, currentPos, duration, ease);
        }
        
        public BlockType blockType
        {
            get { return _blockType; }
        }
        
        public Transform spritesParent { get { return _spritesParent; } }

        public SpriteRenderer[] spriteRenderers { get { return _spriteRenderers; } }

        public CodeEvent[] onBlockMinedEvent { get { return _onBlockMinedEvent; } }

        /// <summary>
        /// Frame of the last moveTo, read by movedThisFrame.
        /// </summary>
        private int lastMoveFrame;
    }
}
