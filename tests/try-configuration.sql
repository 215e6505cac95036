-- For trying the portal here: the licence server's stand-in refuses every key, so
-- Setup/CreateConfiguration can't write its row. This writes the rows it writes once a key is accepted (with the stand-ins'
-- account, SMTP sink and a licence of 1), so the other jobs can be tried behind the licence check.
INSERT INTO "PortalConfiguration" ("Id", "AccountId", "Version", "NetBiosName", "FQDN", "Region", "SMTPServer", "SMTPPort",
  "SMTPTLS", "FromEmail", "DefaultUserOU", "ADUser", "LicenseCount", "UpdateTime", "CreatedTime", "ExpiryTime",
  "AutoDeleteEnabledDate", "WorkSpaces", "ASTimeout", "APIRetry", "APIJitter", "APFrequency", "isValid",
  "LicenseCheckFailedCount", "ServiceUpdateFrequency", "AutoDeleteDays", "AutoDeleteSafetyDays", "HMU", "LMU", "HPU", "LPU",
  "RetentionDays", "WsusPort", "ProxyAddress", "ActivityReporting", "AppStream", "Applications", "AutoChange", "AutoDelete",
  "AutoDeleteAutoStop", "AutoProvision", "AwsBundles", "CloudPaging", "CostOptimizer", "DameWare",
  "DisableDeleteComputerObject", "DisableLDAPs", "DisableScheduler", "DisableSelfService", "DryRun", "DynamicApps", "Forest",
  "GlobalAST", "HAMaster", "HASql", "HAWeb", "MultiAccount", "MultiRegion", "OIDCAuthentication", "OnPremise", "PEmails", "RDP",
  "Reboot", "TagNames", "UnhealthyReboot", "UpdateComputerDescription", "UseSystemProxy", "UserChangePassword", "UserMigrate",
  "UserRebuild", "UserRestore", "Wsus", "WsusHttps")
VALUES (gen_random_uuid(), '123456789012', '6.0.0', 'CORP', 'corp.example.com', 'eu-west-1', '127.0.0.1', 2525,
  false, 'portal@portal.example', 'OU=Users,DC=corp,DC=example,DC=com', 'svc-portal', 1, now(), now(), now(),
  now(), true, 60, 5, 3000, 15, true,
  0, 15, 28, 28, 99, 1, 99, 1,
  30, 8530, 'http://127.0.0.1:3128', false, false, false, false, false,
  false, false, false, false, false, false,
  false, false, false, false, false, false, false,
  false, false, false, false, false, false, false, false, false, false,
  false, false, false, false, true, false, false,
  false, false, false, false);
INSERT INTO "AWSAccounts" ("Account", "AccountId", "ADIntegrated", "MasterAccount", "DryRun", "CostOptimizer", "WorkSpaces", "AppStream")
VALUES ('svc-portal', '123456789012', true, true, false, false, true, false);
INSERT INTO "CustomSettings" ("PasswordExpiryDays", "PasswordExpirySimulate", "LogLevel", "AutoDeleteSimulate",
  "GetAlterateEmailFromAD", "CustomKMSKey", "DisableEncryptByDefault", "DisplayRealName", "DisplayUsername", "MMR",
  "NonWorkSpacePasswordReminder", "ShowAuditLog", "TerminateStandby", "WorkspaceWeb")
VALUES (7, false, 3, false, false, false, false, false, false, false, false, false, false, false);
