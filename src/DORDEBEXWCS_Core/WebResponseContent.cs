namespace DORDEBEXWCS_Core
{
    /// <summary>
    /// The reply of every service call behind the operator screens.
    /// </summary>
    public class WebResponseContent
    {
        public bool Status { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }

        public static WebResponseContent Instance => new WebResponseContent();

        public WebResponseContent OK()
        {
            Status = true;
            return this;
        }

        public WebResponseContent OK(string message = null, object data = null)
        {
            Status = true;
            Message = message;
            Data = data;
            return this;
        }

        public WebResponseContent Error(string message = null)
        {
            Status = false;
            Message = message;
            return this;
        }
    }

    /// <summary>
    /// The body the operator screens send with a command: its keys in order.
    /// </summary>
    public class SaveModel
    {
        public List<object> DelKeys { get; set; }
    }

    /// <summary>
    /// Marks a class that the service container creates.
    /// </summary>
    public interface IDependency
    {
    }
}
