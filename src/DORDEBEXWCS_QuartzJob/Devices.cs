using DORDEBEXWCS_Communicator;
using DORDEBEXWCS_QuartzJob.DTO;

namespace DORDEBEXWCS_QuartzJob
{
    /// <summary>
    /// The plant's devices, loaded at start.
    /// </summary>
    public static class Storage
    {
        public static List<IDevice> Devices { get; set; } = new List<IDevice>();
    }

    public interface IDevice
    {
        string DeviceCode { get; }
    }

    /// <summary>
    /// An RGV.
    /// </summary>
    public class SpeStackerCrane : IDevice
    {
        public string DeviceCode { get; set; }
        public List<DeviceProDTO> DeviceProDTOs { get; set; }
        public BaseCommunicator Communicator { get; set; }
    }

    /// <summary>
    /// A line device; here the safety doors, one child code per door.
    /// </summary>
    public class CommonConveyorLine : IDevice
    {
        public string DeviceCode { get; set; }
        public List<DeviceProDTO> DeviceProDTOs { get; set; }
        public BaseCommunicator Communicator { get; set; }
    }
}
