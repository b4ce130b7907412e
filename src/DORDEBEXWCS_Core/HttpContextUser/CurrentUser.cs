using System.Security.Claims;

namespace DORDEBEXWCS_Core.HttpContextUser
{
    /// <summary>
    /// The operator read from the request's bearer token: "sub" is the user id and "name" the
    /// user name. A call without a valid token has user id 0.
    /// </summary>
    public class CurrentUser
    {
        private readonly ClaimsPrincipal _principal;

        public CurrentUser(ClaimsPrincipal principal)
        {
            _principal = principal;
        }

        public int UserId => _principal?.Identity?.IsAuthenticated == true && int.TryParse(_principal.FindFirst("sub")?.Value, out int id) ? id : 0;

        public string UserName => _principal?.Identity?.IsAuthenticated == true ? _principal.FindFirst("name")?.Value : null;
    }
}
