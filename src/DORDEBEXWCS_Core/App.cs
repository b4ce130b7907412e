using DORDEBEXWCS_Core.HttpContextUser;
using Microsoft.AspNetCore.Http;

namespace DORDEBEXWCS_Core
{
    public static class App
    {
        /// <summary>
        /// Set at start; gives the request that the current call serves.
        /// </summary>
        public static IHttpContextAccessor HttpContextAccessor { get; set; }

        /// <summary>
        /// The operator behind the current request.
        /// </summary>
        public static CurrentUser User => new CurrentUser(HttpContextAccessor?.HttpContext?.User);
    }
}
