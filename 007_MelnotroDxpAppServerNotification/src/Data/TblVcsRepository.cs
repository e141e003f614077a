/*
 * Row of a VCS repository: GUID key, HRID and integer IsExternal column.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Data
{
    public class TblVcsRepository
    {
        public string Guid { get; set; }
        public string Hrid { get; set; }
        public int IsExternal { get; set; }
    }
}
