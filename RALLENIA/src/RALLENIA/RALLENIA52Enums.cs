/*
 * Declares three mode enumerations, each with explicit integer values counting up from zero.
 */
namespace RALLENIA
{
    public enum RALLENIA52_ControlMode
    {
        CurrentControlMode = 0,
        VoltageControlMode = 1,
    }

    public enum RALLENIA52_SequenceMode
    {
        Off = 0,
        GroupWise = 1,
        Sequential = 2,
    }

    public enum RALLENIA_OperationMode
    {
        Off = 0,
        SteadyOn = 1,
        FlashMode = 2,
        AutoMode = 3,
        Discharge = 4,
        /// <summary>
        /// Casting an integer outside 0–5 gives an unnamed value, not Unknown.
        /// </summary>
        Unknown = 5
    }
}
