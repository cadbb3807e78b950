/*
 * Wraps a serialized level-select panel in a screen object: createScreen builds an Init that reads
 * through to this component, so the panel's level-button clicks come out as levelStart and the
 * screen's GameObject is this component's own.
 */
using System;
using com.beltelor.LORVARELLib.Data;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Assets.Code.Common;
using Assets.Code.Models;
using Assets.Code.Screens.Events;
using Assets.Code.Screens.ScreenElements;
using Assets.Code.Screens.enums;
using Assets.modules.screen_controller;
using com.beltelor.LORVARELLib.Components;
using com.beltelor.LORVARELLib.Concurrent;
using com.beltelor.LORVARELLib.Reactive;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using Rackspace.Collections.Immutable.Extensions;
using UnityEngine;
using AdvancedInspector;
using UnityEngine.UI;

namespace Assets.Code.Screens.Forwarded {
    [AdvancedInspectorAttribute(expand: true)]
    public class LevelSelectScreen : ScreenBehaviour {
        /// <summary>
        /// Set through the inspector; Init reads it on each access, so a null panel throws only
        /// when levelStart or levelSelectPanel is used.
        /// </summary>
        [SerializeField] protected LevelSelectPanelBase levelSelectPanel;

        /// <summary>
        /// This implementation uses none of its parameters and only passes itself to the new Init.
        /// </summary>
        public virtual LevelSelectScreen.Init createScreen(
			IObserver<ScreenEvent> eventStream,
            WorldModel world,
			Camera canvasCamera,
			IRxVal<ScreenPosition> mouse
        ) => new Init(this);

        public class Init : DefaultScreen, IUsableScreen<ScreensEnum> {
			private readonly LevelSelectScreen backing;

            public virtual Observable<LevelId> levelStart => backing.levelSelectPanel.levelButtonClick;

            public override GameObject gameObject => backing.gameObject;

			public LevelSelectPanelBase levelSelectPanel => backing.levelSelectPanel;

            /// <summary>
            /// Tags the screen as ScreensEnum.LevelSelect and passes null as the second base
            /// argument.
            /// </summary>
            public Init(LevelSelectScreen backing) : base(ScreensEnum.LevelSelect, null) {
				this.backing = backing;
			}
        }
    }
}
