/*
 * Contract for reading and changing portal configuration: the portal-wide configuration and custom
 * settings, AWS and directory accounts, tag names and values, auto-provision profiles with their
 * tags, custom passwords and email templates. Most members are asynchronous. The exceptions are
 * the lookups by account string and by search domain, and the account-id update. Records are
 * mostly addressed by integer id. Directory accounts can also be found by search domain, directory
 * id or NetBIOS name.
 */
using Models;
using System.Collections.Generic;

namespace Services
{
    public interface IConfigurationService
    {
        Task<PortalConfiguration> GetConfiguration();

        /// <summary>
        /// This synchronous overload is keyed by search domain, while the int overload of the same
        /// name is asynchronous.
        /// </summary>
        DirectoryAccount GetDirectoryAccount(string searchDomain);

        Task UpdateConfiguration(PortalConfiguration configuration);

        /// <summary>
        /// This synchronous lookup takes an account string, while GetAwsAccount(int) is the
        /// asynchronous lookup by record id.
        /// </summary>
        AWSAccount GetAwsAccount(string account);

        Task AddAwsAccount(AWSAccount account);

        Task UpdateAwsAccount(AWSAccount account);

        void UpdateAccountId(string accountId);

        Task<CustomSettings> GetCustomSettings();

        Task<List<DirectoryAccount>> GetDirectoryAccounts();

        Task<DirectoryAccount> GetDirectoryAccount(int id);

        Task<DirectoryAccount> UpdateDirectoryAccount(DirectoryAccount directoryAccount);

        /// <summary>
        /// Add and update for directory accounts hand back a DirectoryAccount, whereas
        /// AddAwsAccount and UpdateAwsAccount return only a Task.
        /// </summary>
        Task<DirectoryAccount> AddDirectoryAccount(DirectoryAccount directoryAccount);

        Task RemoveDirectoryAccount(int id);

        Task<AWSAccount> GetAwsAccount(int id);

        Task RemoveAwsAccount(int id);

        Task UpdateCustomSettings(CustomSettings customSettings);

        Task<List<TagName>> GetTagNames();

        Task<List<TagValue>> GetTagValues(int id);

        Task<TagName> AddTagName(TagName tagName);

        Task RemoveTagName(int id);

        Task<TagValue> AddTagValue(TagValue tagValue);

        Task RemoveTagValue(int id);

        Task<List<AutoProvision>> GetAutoProvisionProfiles();

        Task<AutoProvision> GetAutoProvisionProfile(int id);

        Task<List<AutoProvisionTag>> GetAutoProvisionTags(int id);

        Task UpdateAutoProvisionProfile(AutoProvision profile);

        Task<AutoProvision> AddAutoProvisionProfile(AutoProvision profile);

        Task<TagName> GetTagName(int id);

        Task AddProfileTag(AutoProvisionTag autoProvisionTag);

        Task RemoveProfileTag(int id);

        Task RemoveProfile(int id);

        Task<List<CustomPassword>> GetCustomPasswords();

        Task<CustomPassword> GetCustomPassword(int id);

        Task<CustomPassword> AddCustomPassword(CustomPassword customPassword);

        Task<CustomPassword> UpdateCustomPassword(CustomPassword customPassword);

        Task DeleteCustomPassword(int id);

        Task<DirectoryAccount> GetDirectoryAccountByDirectoryId(string directoryId);

        Task<EmailTemplate> GetEmailTemplate(string templateName);

        Task AddConfiguration(PortalConfiguration configuration);

        Task AddCustomSettings(CustomSettings configuration);

        Task UpdateAutoDeleteEnabledDate(DateTime newDate);

        Task<DirectoryAccount> GetDirectoryAccountByNetbios(string netbios);

        /// <summary>
        /// Reports Active Directory setup problems as a list of SetupError items.
        /// </summary>
        Task<List<Models.Dto.SetupError>> ValidateActiveDirectory();
    }
}
