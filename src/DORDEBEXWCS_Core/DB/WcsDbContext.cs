/*
 * Registers the six entity classes with EF Core. Each entity's key comes from its [Key] attribute.
 */
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob.Models;
using Microsoft.EntityFrameworkCore;

namespace DORDEBEXWCS_Core.DB
{
    /// <summary>
    /// The WCS database. Each table is named after its entity class.
    /// </summary>
    public class WcsDbContext : DbContext
    {
        public WcsDbContext(DbContextOptions<WcsDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // An entity missing from this list is not in the model, so repository calls on it fail
            // at Set<TEntity>().
            foreach (Type type in new[] { typeof(Dt_Task), typeof(Dt_Task_hty), typeof(Dt_TaskExecuteDetail), typeof(AGVStation), typeof(EquipmentStatus), typeof(Dt_Router) })
            {
                modelBuilder.Entity(type).ToTable(type.Name);
            }
        }
    }
}
