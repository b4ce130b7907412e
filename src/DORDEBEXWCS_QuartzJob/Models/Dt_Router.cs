using System.ComponentModel.DataAnnotations;

namespace DORDEBEXWCS_QuartzJob.Models
{
    /// <summary>
    /// One hop of a route: from StartPosi to NextPosi by the RGV ChildPosiDeviceCode. InOutType
    /// is 1 inbound, 2 outbound; ChildPosi is the target the hop leads to; IsEnd marks the last.
    /// </summary>
    public class Dt_Router
    {
        [Key]
        public int Id { get; set; }
        public string StartPosi { get; set; }
        public string NextPosi { get; set; }
        public string ChildPosi { get; set; }
        public string ChildPosiDeviceCode { get; set; }
        public int InOutType { get; set; }
        public bool IsEnd { get; set; }
    }
}
