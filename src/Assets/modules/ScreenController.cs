/*
 * Describes a screen: its ScreensEnum id, its game object, and overridable settings. By default a
 * screen uses a background, is recorded in history, enables back through the input controller's
 * back action, hides its object on leave and leaves back unhandled.
 */
using Assets.Code.Screens.enums;
using com.beltelor.LORVARELGame.Components.Controller;
using InControl;
using UnityEngine;

namespace Assets.modules.screen_controller {
  public abstract class ScreenBehaviour : MonoBehaviour { }

  public interface IUsableScreen<A> { A screen { get; } }

  public abstract class DefaultScreen {
    public ScreensEnum screen { get; }

    protected DefaultScreen(ScreensEnum screen, string nameSuffix) {
      this.screen = screen;
      this.nameSuffix = nameSuffix;
    }

    public abstract GameObject gameObject { get; }
    public virtual bool useBackground => true;
    public virtual bool recordInHistory => true;
    public virtual bool backButtonEnabled => true;
    public virtual string nameSuffix { get; }
    public virtual PlayerAction backAction => InputController.playerActions.back;
    public virtual void onLeave() => gameObject.SetActive(false);
    public virtual bool handleBack() => false;
  }

  /// <summary>A screen shown on the object of its backing screen.</summary>
  public abstract class ForwardedScreen<A> : DefaultScreen where A : DefaultScreen {
    protected readonly A backing;
    /// <summary>
    /// Takes the backing screen's id and suffix once, at construction; only the game object is read
    /// from the backing screen each time.
    /// </summary>
    protected ForwardedScreen(A backing) : base(backing.screen, backing.nameSuffix) { this.backing = backing; }
    public override GameObject gameObject => backing.gameObject;
  }
}
