/*
 * Declares race modes and states, and a struct holding a projection's index, distances and center.
 */
using UnityEngine;

namespace FentaTra
{
    public enum RaceMode { TimeTrial, Competitive, LocalDuel, Online }
    public enum RaceState { Menu, Countdown, Racing, Paused, Finishing, Finished }

    public struct TrackProjection
    {
        public int index; public float distance, lateral, squaredDistance; public Vector3 center;
    }
}
