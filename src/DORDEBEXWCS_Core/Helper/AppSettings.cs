using Microsoft.Extensions.Configuration;

namespace DORDEBEXWCS_Core.Helper
{
    public static class AppSettings
    {
        /// <summary>
        /// The host's settings, set at start.
        /// </summary>
        public static IConfiguration Configuration { get; set; }
    }
}
