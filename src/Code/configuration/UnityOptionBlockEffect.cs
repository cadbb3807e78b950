/*
 * Gives an optional BlockEffect a concrete serializable type.
 */
using System;
using Code.Blocks;
using com.beltelor.LORVARELLib.unity_serialization;

namespace Code.configuration {
  [Serializable]
  public class UnityOptionBlockEffect : UnityOption<BlockEffect> { }
}
