namespace FentaTra
{
    /// <summary>
    /// Joystick is fixed at 2; the stored value 1 is reserved and MobileDrive maps it to Joystick.
    /// </summary>
    public enum SteeringControl { Buttons, ReservedFutureOption, Joystick = 2 }
    public enum ThrottleControl { Fixed, Adjustable, Combined }
}
