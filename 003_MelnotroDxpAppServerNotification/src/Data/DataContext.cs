/*
 * Entity Framework context over a supplied connection; passing null to SetInitializer stops EF
 * from creating or checking the database schema.
 */
namespace Melnotro.DxpAppServer.NotificationsService.Data
{
    using System.Data.Common;
    using System.Data.Entity;
    using Melnotro.DxpAppServer.NotificationsCommon.Data;

    public class DataContext : BaseDbContext
    {
        public DataContext(DbConnection connection)
            : base(connection)
        {
            Database.SetInitializer<DataContext>(null);
        }
    }
}
