using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace DORDEBEXWCS_Core.Utilities
{
    public static class EntityProperties
    {
        /// <summary>
        /// The entity's List property that holds its detail rows, or null when it has none.
        /// </summary>
        public static PropertyInfo GetNavigatePro(Type type)
        {
            return type.GetProperties().FirstOrDefault(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>));
        }

        /// <summary>
        /// The element type of the detail list.
        /// </summary>
        public static Type GetDetailType(Type type)
        {
            return GetNavigatePro(type)?.PropertyType.GetGenericArguments()[0];
        }

        /// <summary>
        /// The name of the main entity's key, which the detail rows carry.
        /// </summary>
        public static string GetMainIdByDetail(Type type)
        {
            return type.GetProperties().FirstOrDefault(p => p.IsDefined(typeof(KeyAttribute)))?.Name;
        }
    }
}
