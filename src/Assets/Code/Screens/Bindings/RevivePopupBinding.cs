using com.beltelor.LORVARELGame.AdNetworks;
using com.beltelor.LORVARELLib.Concurrent;
using com.beltelor.LORVARELLib.Functional;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.Screens.Bindings {
  public class RevivePopupBinding : MonoBehaviour {
    [SerializeField] Button watchAd, decline;

    public class Init {
      readonly RevivePopupBinding binding;
      readonly Future<LORVARELAds> ads;
      Option<Promise<bool>> open;

      public Init(RevivePopupBinding binding, Future<LORVARELAds> ads) {
        this.binding = binding;
        this.ads = ads;
        binding.watchAd.onClick.AddListener(() => {
          // Nothing happens while no ad is loaded; the ad's result becomes the answer.
          foreach (var a in ads.value) a.showRewardedVideo().onComplete(answer);
        });
        binding.decline.onClick.AddListener(() => answer(false));
      }

      public void setActive(bool active) => binding.gameObject.SetActive(active);

      /// <summary>None while no ad can be shown; else the popup shows, and the future tells whether
      /// the player revives.</summary>
      public Option<Future<bool>> showPopup() {
        // No popup at all when ads are not available.
        if (ads.value.isNone) return Option<Future<bool>>.None;
        setActive(true);
        var revived = Future.async(out Promise<bool> promise);
        open = promise.some();
        return revived.some();
      }

      void answer(bool revived) {
        foreach (var promise in open) {
          // Cleared before completing, so a later answer, such as Decline after Watch, does
          // nothing.
          open = open.none;
          setActive(false);
          promise.complete(revived);
        }
      }

      public bool handleBack() {
        // Returns true only when the popup was open, so back is consumed only then.
        var wasOpen = open.isSome;
        answer(false);
        return wasOpen;
      }
    }
  }
}
