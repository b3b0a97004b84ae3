/*
 * Declares three pit phases and three service choices: tyres, repair or both.
 */
namespace FentaTra
{
    public enum PitPhase { Driving, Selecting, Servicing }
    public enum PitService { Tyres, Repair, Both }
}
