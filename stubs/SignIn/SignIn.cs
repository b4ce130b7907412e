// Stand-in for the sign-in service that issues operators' tokens: a sign-in service is not
// rebuilt here. It prints a bearer token for a user id and name, signed with the key in
// src/appsettings.json, that the service reads as the operator behind a request.
// Usage: dotnet run --project stubs/SignIn -- <userId> <userName>
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace SignIn
{
    public static class SignIn
    {
        public static void Main(string[] args)
        {
            string settings = Path.Combine(AppContext.BaseDirectory, "../../../../../src/appsettings.json");
            string key = JsonDocument.Parse(File.ReadAllText(settings)).RootElement.GetProperty("Jwt").GetProperty("SecretKey").GetString();
            string token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Claims = new Dictionary<string, object> { ["sub"] = args[0], ["name"] = args[1] },
                Expires = DateTime.UtcNow.AddHours(12),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256)
            });
            Console.WriteLine(token);
        }
    }
}
