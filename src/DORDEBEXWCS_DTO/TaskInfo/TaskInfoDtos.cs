/*
 * Defines the JSON shapes exchanged with the upstream WCS. Each request wraps its items in a data
 * list, and each reply carries code and msg, plus a data list when rows are sent back.
 */
namespace DORDEBEXWCS_DTO.TaskInfo
{
    /// <summary>
    /// Tasks sent by the upstream WCS. type 1 is inbound, 2 outbound.
    /// </summary>
    public class ExpoTaskDTO
    {
        public List<ExpoTaskData> data { get; set; }
    }

    public class ExpoTaskData
    {
        public int taskNo { get; set; }
        public int type { get; set; }
        public string containerNo { get; set; }
        public string startAddress { get; set; }
        public string endAddress { get; set; }
        public int priority { get; set; }
    }

    /// <summary>
    /// The reply to the upstream: code 0 is success.
    /// </summary>
    public class ExpoReverse
    {
        public int code { get; set; }
        public string msg { get; set; }
    }

    /// <summary>
    /// RGV status queries, their RGVStoResponse reply and stacker pick/put reports all share
    /// RgvOperation rows.
    /// </summary>
    public class StatusqueryReception
    {
        public List<RgvOperation> data { get; set; }
    }

    public class RGVStoResponse
    {
        public int code { get; set; }
        public string msg { get; set; }
        public List<RgvOperation> data { get; set; }
    }

    /// <summary>
    /// An RGV and a pick or put; status is the RGV's readiness, or the stacker's progress.
    /// </summary>
    public class RgvOperation
    {
        public string rgvTag { get; set; }
        public string type { get; set; }
        public int status { get; set; }
    }

    public class SCstatusReception
    {
        public List<RgvOperation> data { get; set; }
    }

    public class SCErrorStatusReception
    {
        public List<SCErrorStatusData> data { get; set; }
    }

    public class SCErrorStatusData
    {
        public string stackerName { get; set; }
        public int errorStatus { get; set; }
    }

    public class TaskcanceledReception
    {
        public List<TaskcanceledData> data { get; set; }
    }

    public class TaskcanceledData
    {
        public int taskNo { get; set; }
    }

    /// <summary>
    /// The request and StkRunStatusReturns carry the same StkRunStatusData rows, one per stacker
    /// name.
    /// </summary>
    public class StkRunStatusReception
    {
        public List<StkRunStatusData> data { get; set; }
    }

    public class StkRunStatusData
    {
        public string stackerName { get; set; }
        public int runStatus { get; set; }
    }

    public class StkRunStatusReturns
    {
        public int code { get; set; }
        public string msg { get; set; }
        public List<StkRunStatusData> data { get; set; }
    }

    public class TaskfeedbackResponse
    {
        public List<TaskfeedbackData> data { get; set; }
    }

    public class TaskfeedbackData
    {
        /// <summary>
        /// taskNo is a string here, while ExpoTaskData and TaskcanceledData carry it as an int.
        /// </summary>
        public string taskNo { get; set; }
        public int type { get; set; }
        public string finalAddress { get; set; }
        public int status { get; set; }
        public string remark { get; set; }
    }
}
