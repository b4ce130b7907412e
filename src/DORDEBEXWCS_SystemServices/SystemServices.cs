using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Core.BaseServices;
using DORDEBEXWCS_ISystemServices;
using DORDEBEXWCS_Model.Models;

namespace DORDEBEXWCS_SystemServices
{
    public class AgvStationService : ServiceBase<AGVStation, IRepository<AGVStation>>, IAgvStationService
    {
        public AgvStationService(IRepository<AGVStation> BaseDal) : base(BaseDal)
        {
        }

        public List<AGVStation> GetInStroller() => BaseDal.QueryData(x => x.Station_Area == 1);

        public List<AGVStation> InGetOutStroller() => BaseDal.QueryData(x => x.Station_Area == 1);

        public List<AGVStation> GetOutStroller() => BaseDal.QueryData(x => x.Station_Area == 2);

        public AGVStation Corridorequipment(string deviceCode) => BaseDal.QueryFirst(x => x.ChildPosiDeviceCode == deviceCode);
    }

    public class EquipmentStatusService : ServiceBase<EquipmentStatus, IRepository<EquipmentStatus>>, IEquipmentStatusService
    {
        public EquipmentStatusService(IRepository<EquipmentStatus> BaseDal) : base(BaseDal)
        {
        }

        public List<EquipmentStatus> GetEquipmentStatus() => BaseDal.QueryData();
    }
}
