using DORDEBEXWCS_Core.BaseServices;
using DORDEBEXWCS_Model.Models;

namespace DORDEBEXWCS_ISystemServices
{
    public interface IAgvStationService : IService<AGVStation>
    {
        /// <summary>
        /// The inbound stations (area 1).
        /// </summary>
        List<AGVStation> GetInStroller();

        /// <summary>
        /// The inbound stations (area 1), for the inbound pause.
        /// </summary>
        List<AGVStation> InGetOutStroller();

        /// <summary>
        /// The outbound stations (area 2).
        /// </summary>
        List<AGVStation> GetOutStroller();

        /// <summary>
        /// The station of the RGV with this code, or null.
        /// </summary>
        AGVStation Corridorequipment(string deviceCode);
    }

    public interface IEquipmentStatusService : IService<EquipmentStatus>
    {
        List<EquipmentStatus> GetEquipmentStatus();
    }
}
