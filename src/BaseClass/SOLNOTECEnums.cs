/*
 * The enumerations the device models and the paired pages share.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Open/close state of a moving device; opening and closing count as moving.
    /// </summary>
    public enum SOLNOTECMoveState
    {
        closed,
        opened,
        opening,
        closing,
        stopped
    }

    /// <summary>
    /// What drives a light's colour: its temperature or its hue and saturation.
    /// </summary>
    public enum SOLNOTECLightMode
    {
        cct,
        hsv
    }

    /// <summary>
    /// The kind of cover, as the host shows it.
    /// </summary>
    public enum SOLNOTECCoverCat
    {
        Blind,
        CURTAIN,
        garagedoor
    }

    /// <summary>
    /// What a relay switches: a wall switch or an appliance relay (an outlet).
    /// </summary>
    public enum SOLNOTECSwitchCat
    {
        Switch,
        Relay
    }

    /// <summary>
    /// The open flag a native sensor reports to the host.
    /// </summary>
    public enum SOLNOTECSensorKind
    {
        none,
        contactClosure,
        occupancy,
        water
    }
}
