using System.ComponentModel.DataAnnotations;

namespace DORDEBEXWCS_Model.Models
{
    /// <summary>
    /// One RGV's station: its area (1 inbound, 2 outbound) and the positions it serves.
    /// </summary>
    public class AGVStation
    {
        [Key]
        public int Id { get; set; }
        public int Station_Area { get; set; }
        public string ChildPosiDeviceCode { get; set; }
        public int Motherinlaw { get; set; }
        public int ZicheMotherinlaw { get; set; }
        public int MotherCarDeviceCode { get; set; }
        public int MotherCardeputy { get; set; }
        public int HCJStorageaddress { get; set; }
    }

    /// <summary>
    /// The last error status the upstream reported for a stacker.
    /// </summary>
    public class EquipmentStatus
    {
        [Key]
        public int Id { get; set; }
        public string Equipment_Number { get; set; }
        public int Equipment_Status { get; set; }
    }
}
