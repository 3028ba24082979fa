/*
 * What the account adapter needs of each device model it builds: the cloud id it reads and
 * commands, the model as the host sees it, whether it is travelling, and apply for each answer.
 */
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// One device model of the SwitchBot adapter.
    /// </summary>
    public interface ISwitchBotDevice
    {
        /// <summary>The cloud's deviceId; the outlets of one device share it.</summary>
        string DeviceId { get; }

        /// <summary>The model's own id, unique per node.</summary>
        string ID { get; }

        SOLNOTECBaseDevice asBase { get; }

        bool isMoving { get; }

        /// <summary>Applies a listing entry and/or a status body with its statusCode.</summary>
        void apply(JObject listed, JObject status, int code);
    }

    /// <summary>
    /// The reading a SwitchBot sensor carries besides its climate readings.
    /// </summary>
    public enum SwitchBotSensorKind
    {
        none,
        contact,
        motion,
        presence,
        water
    }
}
