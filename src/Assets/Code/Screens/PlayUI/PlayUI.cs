using System;
using System.Linq;
using Assets.Code.Advanced;
using Assets.Code.Models;
using Assets.Code.Screens.play;
using Code.Blocks;
using com.beltelor.LORVARELGame.Components.Controller;
using com.beltelor.LORVARELLib.Data;
using com.beltelor.LORVARELLib.Extensions;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Reactive;
using com.beltelor.LORVARELLib.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Assets.Code.Screens.PlayUI {
  public abstract class PlayUI : MonoBehaviour {
    [SerializeField] Button home, restart;
    [SerializeField] Text timeText;

    public enum PauseState { Playing, Paused }

    public record struct CarInput(BaseCar.DriveMode driveMode, float tilt);

    public class Init : IDisposable {
      readonly PlayUI binding;
      readonly IRxVal<bool> goEnabled, tiltEnabled;
      readonly IRxRef<PauseState> _pauseState = RxRef.a(PauseState.Playing);
      /// <summary>
      /// Active only while paused; its factor of 0 is what stops time.
      /// </summary>
      readonly TimeScaleMultiplier pause = TimeScaleMultiplier.a(0);

      public Init(PlayUI binding, IRxVal<bool> goEnabled, IRxVal<bool> tiltEnabled) {
        this.binding = binding;
        this.goEnabled = goEnabled;
        this.tiltEnabled = tiltEnabled;
      }

      public Button home => binding.home;
      public Button restart => binding.restart;
      public IRxVal<PauseState> pauseState => _pauseState;

      /// <summary>Gas drives forward, brake backward; nothing while go is off, no tilt while tilt is off.</summary>
      public CarInput carInput {
        get {
          var actions = InputController.playerActions;
          // Gas wins over brake when both are pressed, and with go off even gas gives Nothing.
          return new CarInput(
            !goEnabled.value ? BaseCar.DriveMode.Nothing
              : actions.gas.IsPressed ? BaseCar.DriveMode.AccelerateForward
              : actions.brake.IsPressed ? BaseCar.DriveMode.AccelerateBackward
              : BaseCar.DriveMode.Nothing,
            tiltEnabled.value ? actions.tilt.Value : 0
          );
        }
      }

      /// <summary>
      /// Two decimals: 12.5 shows as "12.50 s".
      /// </summary>
      public void completedLevel(float time) => binding.timeText.text = $"{time:F2} s";

      /// <summary>Back pauses or resumes; time stands still while paused.</summary>
      public bool handleBack() {
        // Each back press toggles the state, and back is always consumed.
        _pauseState.value = _pauseState.value == PauseState.Playing ? PauseState.Paused : PauseState.Playing;
        pause.active = _pauseState.value == PauseState.Paused;
        return true;
      }

      /// <summary>
      /// Releases the pause so time runs again if the level is left while paused.
      /// </summary>
      public void Dispose() => pause.active = false;
    }
  }

  public class StandardPlayUIBase : PlayUI {
    public record StandardPlayUIConstructorParams(
      WorldBinding world, IRxVal<bool> moveGUIUp, Option<IRxVal<uint>> healthOpt, BaseCar car,
      UnityOptionGraphicStyle graphicStyleOpt, IRxVal<bool> goEnabled, IRxVal<bool> tiltEnabled, IRxVal<bool> actionsEnabled
    );

    /// <summary>
    /// `new` hides the base Init, so each Play UI type has its own constructor signature.
    /// </summary>
    public new class Init : PlayUI.Init {
      public Init(StandardPlayUIBase binding, StandardPlayUIConstructorParams cparams)
        : base(binding, cparams.goEnabled, cparams.tiltEnabled) { }
    }
  }

  public class StandardPlayUI : StandardPlayUIBase {
    public Image goButtonImage;

    public new class Init : StandardPlayUIBase.Init {
      public Init(StandardPlayUI binding, StandardPlayUIConstructorParams cparams) : base(binding, cparams) { }
    }
  }

  public class AdvancedPlayUI : StandardPlayUI {
    public new class Init : PlayUI.Init {
      public Init(
        AdvancedPlayUI binding, PlayScreen.Init.LevelInit level, AdvancedCar car, WorldBinding.Achievement[] achievements,
        UnityOptionGraphicStyle tricksGraphicStyle, IRxVal<bool> goEnabled, IRxVal<bool> tiltEnabled, IRxVal<bool> actionsEnabled
      ) : base(binding, goEnabled, tiltEnabled) { }
    }
  }

  public class RCPlayUI : StandardPlayUI {
    public new class Init : StandardPlayUI.Init {
      readonly Subject<FinishPlace> _onRCFinished = new Subject<FinishPlace>();
      public Observable<FinishPlace> onRCFinished => _onRCFinished;

      /// <summary>On the finish, the place is one more than the cars ahead of the player's.</summary>
      public Init(RCPlayUI binding, StandardPlayUIConstructorParams cparams, IRxVal<PlayScreen.PlayState> playState)
        : base(binding, cparams) {
        var car = cparams.car;
        playState.subscribe(state => {
          // Only the finish decides a place; other states are ignored.
          if (state != PlayScreen.PlayState.FINISHED) return;
          // Cars level with the player do not count as ahead; two cars ahead give place 3.
          var ahead = SceneManager.GetActiveScene().findObjectsOfTypeAll<BaseCar>()
            .Count(c => c != car && c.transform.position.x > car.transform.position.x);
          _onRCFinished.push(new FinishPlace(1 + (uint) ahead));
        });
      }
    }
  }

  public class TransformersPlayUI : StandardPlayUI {
    public new class Init : StandardPlayUI.Init {
      public Init(TransformersPlayUI binding, StandardPlayUIConstructorParams cparams, Camera camera) : base(binding, cparams) { }
    }
  }

  public class TankPlayUI : StandardPlayUI {
    /// <summary>
    /// Gives an error message when neither the car nor its children have a CarProjectileBinding.
    /// </summary>
    public Either<string, CarProjectileBinding> findCarProjectileBinding(BaseCar car, Option<SpriteRenderer[]> sprites) =>
      car.GetComponentInChildren<CarProjectileBinding>().opt()
        .fold<Either<string, CarProjectileBinding>>(() => $"{car} has no {nameof(CarProjectileBinding)}", b => b);

    public new class Init : StandardPlayUI.Init {
      public Init(TankPlayUI binding, StandardPlayUIConstructorParams cparams, CarProjectileBinding projectiles) : base(binding, cparams) { }
    }
  }

  public class TankCannonTiltPlayUI : TankPlayUI {
    public new class Init : TankPlayUI.Init {
      public Init(TankCannonTiltPlayUI binding, StandardPlayUIConstructorParams cparams, CarProjectileBinding projectiles)
        : base(binding, cparams, projectiles) { }
    }
  }

  public class TankPlayUIWithAmmo : TankPlayUI {
    public new class Init : TankPlayUI.Init {
      public Init(TankPlayUIWithAmmo binding, StandardPlayUIConstructorParams cparams, IRxRef<uint> ammo, CarProjectileBinding projectiles)
        : base(binding, cparams, projectiles) { }
    }
  }

  public class FirefighterPlayUI : StandardPlayUI {
    public new class Init : StandardPlayUI.Init {
      public Init(FirefighterPlayUI binding, StandardPlayUIConstructorParams cparams) : base(binding, cparams) { }
    }
  }

  public class TrainsPlayUI : StandardPlayUI {
    public new class Init : StandardPlayUI.Init {
      public Init(TrainsPlayUI binding, StandardPlayUIConstructorParams cparams) : base(binding, cparams) { }
    }
  }

  public class SkateboardPlayUI : StandardPlayUI {
    public new class Init : StandardPlayUI.Init {
      public Init(SkateboardPlayUI binding, StandardPlayUIConstructorParams cparams, BaseCarWithWheels car, IRxRef<uint> ammo)
        : base(binding, cparams) { }
    }
  }

  public class MinecraftPlayUI : StandardPlayUI {
    public TagPrefab<GameObject> minecraftPausePanel;

    public new class Init : StandardPlayUI.Init {
      public Init(
        MinecraftPlayUI binding, StandardPlayUIConstructorParams cparams, Camera camera, GameObject pausePanel,
        Option<GameCoinsModel> coinsModelOpt, MinecraftLevel level, bool wasLevelFinishedBefore
      ) : base(binding, cparams) { }
    }
  }
}
