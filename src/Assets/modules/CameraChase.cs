/*
 * Works out the camera position each frame for a chase and for the return from it. chase and
 * resetChase only store the goal, duration and start. getCameraPos is called each frame and blends
 * from that start toward the goal by elapsed time. A chase's start is the camera position on its
 * first frame.
 */
using com.beltelor.LORVARELLib.Extensions;
using com.beltelor.LORVARELLib.Functional;
using UnityEngine;

namespace Assets.modules.camera_chase {
  public record struct CameraOffsetData(Vector3 offset, float duration);

  /// <summary>Takes the camera to a target over a duration and holds it there; a reset takes it
  /// back to its normal position over a duration and ends the chase.</summary>
  public class CameraChaseController {
    public enum ChaseState { NONE, CHASING, RESETTING }

    public ChaseState state { get; private set; }
    Either<Transform, Vector3> target;
    float duration, zoom, elapsed;
    Option<Vector3> from;

    public void chase(Either<Transform, Vector3> target, float duration, float zoom) {
      this.target = target;
      this.zoom = zoom;
      start(ChaseState.CHASING, duration, Option<Vector3>.None);
    }

    public void resetChase(float duration, Vector3 position) {
      if (state != ChaseState.NONE) start(ChaseState.RESETTING, duration, position.some());
    }

    void start(ChaseState state, float duration, Option<Vector3> from) {
      this.state = state;
      this.duration = duration;
      this.from = from;
      elapsed = 0;
    }

    public Vector3 getCameraPos(Vector3 current, Vector3 normal, float deltaTime) {
      var start = from.getOrElse(current);
      from = start.some();
      elapsed += deltaTime;
      // Zero or negative duration jumps to the end; duration 2 after 0.5 s of frames gives 0.25.
      // Unity's Lerp clamps progress, so values past 1 hold the goal.
      var progress = duration <= 0 ? 1 : elapsed / duration;
      if (state == ChaseState.CHASING)
        return Vector3.Lerp(start, target.match(t => t.position, v => v).withZ(zoom), progress);
      if (progress >= 1) state = ChaseState.NONE;
      return Vector3.Lerp(start, normal, progress);
    }
  }
}
