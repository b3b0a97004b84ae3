/*
 * A RacingGame-linked component whose per-frame Update has no effect.
 */
using UnityEngine;

namespace FentaTra
{
    public sealed class WebRaceStatus : MonoBehaviour
    {
        public RacingGame game;
        float next;

        void Update()
        {
        }
    }
}
