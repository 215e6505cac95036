using Models.Context;
namespace Services.AmazonWsm;
public partial class AmazonWorkspaceService
{
    public Task AutoDeleteWorkSpaces() => throw new NotImplementedException();
    public Task<string> AutoProvisionWorkSpace(string samaccount, string directoryid, string bundleid, string mode, bool root, bool user, int id, WsmContext db) => throw new NotImplementedException();
    private Task BackPopulateHours(string account, string region, int year, int month, int day, WsmContext db) => throw new NotImplementedException();
}
