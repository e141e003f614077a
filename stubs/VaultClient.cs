// Stand-in for the platform's vault service client (Melnotro.Sdk.DxpAppServer; its server does not
// run here): a revision's item comes from the vault tables ALU_ITEMREVISION and ALU_ITEM.
namespace Melnotro.Sdk.DxpAppServer
{
    public class VaultItemRevision
    {
        public string ItemGUID { get; set; }
        public string ItemHRID { get; set; }
    }

    public class VaultClient
    {
        public VaultClient(string url)
        {
        }

        public string SessionID { get; set; }

        /// <returns>the revision's item GUID and HRID, or null for an unknown revision</returns>
        public VaultItemRevision GetItemRevisionByGuid(string revisionGuid, string spaceGuid)
        {
            return StubDatabase.QueryFirst(
                "SELECT I.GUID, I.HRID FROM ALU_ITEMREVISION R JOIN ALU_ITEM I ON I.GUID = R.ITEMGUID WHERE R.GUID = @revisionGuid",
                "revisionGuid", revisionGuid,
                record => new VaultItemRevision { ItemGUID = record.GetString(0), ItemHRID = record.GetString(1) });
        }
    }
}
