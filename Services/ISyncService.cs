/*
 * Declares one synchronous operation that syncs directory users.
 */
namespace Services;

public interface ISyncService
{
    void SyncDirectoryUsers();

}
