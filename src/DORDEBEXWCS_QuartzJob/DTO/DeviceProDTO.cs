namespace DORDEBEXWCS_QuartzJob.DTO
{
    /// <summary>
    /// One parameter of a device: its name and type and the PLC address that holds it.
    /// </summary>
    public class DeviceProDTO
    {
        public string DeviceChildCode { get; set; }
        public string DeviceProParamName { get; set; }
        public string DeviceProParamType { get; set; }
        public string DeviceProAddress { get; set; }
    }
}
