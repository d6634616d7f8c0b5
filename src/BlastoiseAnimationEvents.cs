/*
 * Accepts PlaySound animation events and ignores them, since the handler is empty.
 */
using UnityEngine;

namespace BlastoiseSurvivor
{
    public sealed class BlastoiseAnimationEvents : MonoBehaviour
    {
        public void PlaySound(string value)
        {
        }
    }
}
