/*
 * Holds the timings for the entry and return phases and decides each phase step from elapsed
 * times.
 */
using UnityEngine;
namespace BlastoiseSurvivor {
internal static class GigantamaxTimeline {
 internal const double EntryScale=.70, EntrySwap=2.63*EntryScale, EntryEnd=4.018, EntryHide=.1*EntryScale;
 internal const float EntryPlayback=1/.7f;
 /// <summary>
 /// Converts real elapsed time to authored animation time. For example, 1.841 s maps to 2.63 s, the
 /// authored swap point.
 /// </summary>
 internal static float AuthoredEntryAge(float elapsed)=>elapsed/(float)EntryScale;
 internal static GigantamaxStep Step(GigantamaxPhase phase,bool swapped,double elapsed,double activeElapsed){
  // Entry swaps in at 2.63 × 0.7 = 1.841 s, then activates at 4.018 s once swapped. The active
  // phase returns after 25 s.
  if(phase==GigantamaxPhase.Entering){if(!swapped&&elapsed>=EntrySwap)return GigantamaxStep.SwapIn;if(swapped&&elapsed>=EntryEnd)return GigantamaxStep.Activate;}
  if(phase==GigantamaxPhase.Active&&activeElapsed>=25)return GigantamaxStep.Return;
  if(phase==GigantamaxPhase.Returning){if(!swapped&&elapsed>=.5)return GigantamaxStep.SwapOut;if(swapped&&elapsed>=2)return GigantamaxStep.Finish;}
  return GigantamaxStep.None;
 }
}
}
