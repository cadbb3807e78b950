// Stand-ins for the maker's game framework (not served anywhere): the rewarded-video ad service
// (a plain stand-in: it shows a test video and reports it watched) and the input controller,
// whose actions the host drives.
using com.beltelor.LORVARELLib.Concurrent;
using InControl;

namespace com.beltelor.LORVARELGame.AdNetworks {
  public class LORVARELAds {
    public static Future<LORVARELAds> init() {
      var future = Future.async(out Promise<LORVARELAds> promise);
      promise.complete(new LORVARELAds());
      return future;
    }

    public Future<bool> showRewardedVideo() {
      var future = Future.async(out Promise<bool> promise);
      System.Console.WriteLine("[ads] test rewarded video shown");
      promise.complete(true);
      return future;
    }
  }
}

namespace com.beltelor.LORVARELGame.Components.Controller {
  public static class InputController {
    public static readonly PlayerActions playerActions = new PlayerActions();

    public class PlayerActions {
      public readonly PlayerAction back = new PlayerAction(), gas = new PlayerAction(), brake = new PlayerAction();
      /// <summary>From -1 (back) to 1 (forward).</summary>
      public readonly PlayerAction tilt = new PlayerAction();
    }
  }
}
