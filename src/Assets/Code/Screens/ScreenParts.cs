/*
 * Names the screens and defines two click events that each share one instance, a screen position
 * record and a level select panel. At Start the panel gives every serialized button a listener
 * that pushes the LevelId of that button's index to levelButtonClick.
 */
using Assets.Code.Models;
using com.beltelor.LORVARELLib.Reactive;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.Screens.enums {
  public enum ScreensEnum { LevelSelect, Play }
}

namespace Assets.Code.Screens.Events {
  public abstract class ScreenEvent { }

  public sealed class ScreenEventHomeClicked : ScreenEvent {
    public static readonly ScreenEventHomeClicked instance = new ScreenEventHomeClicked();
  }

  public sealed class ScreenEventRestartClicked : ScreenEvent {
    public static readonly ScreenEventRestartClicked instance = new ScreenEventRestartClicked();
  }
}

namespace Assets.Code.Common {
  public record struct ScreenPosition(Vector2 position);
}

namespace Assets.Code.Screens.ScreenElements {
  /// <summary>Its level buttons, in order, pick the level of the same index.</summary>
  public class LevelSelectPanelBase : MonoBehaviour {
    [SerializeField] Button[] levelButtons;
    readonly Subject<LevelId> _levelButtonClick = new Subject<LevelId>();
    public Observable<LevelId> levelButtonClick => _levelButtonClick;

    public void Start() {
      for (var i = 0; i < levelButtons.Length; i++) {
        // A fresh id each pass lets each listener keep its own index; capturing i instead would
        // give every button the final count.
        var id = new LevelId(i);
        levelButtons[i].onClick.AddListener(() => _levelButtonClick.push(id));
      }
    }
  }
}
