/*
 * Refreshes, for each stored directory, its workspace count and the free IP counts of its two
 * subnets. All directories are loaded through one database context, then each is handled on its
 * own: an EC2 client is built for the directory's region, with assumed-role credentials for
 * non-master accounts, and the subnets are described. The workspace count comes from the database
 * and the free IPs from the DescribeSubnets response. An error on one directory is logged and the
 * loop moves on to the next.
 */
using Directory = Models.Directory;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Services.AmazonWsm
{
	public class AmazonEc2Service : IAmazonEc2Service
	{
		private readonly IDbContextFactory<WsmContext> _contextFactory;
		private readonly IAmazonCoreService _amazonCoreService;
		private readonly ILoggingService _loggingService;

		public AmazonEc2Service(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService, ILoggingService loggingService)
		{
			_contextFactory = contextFactory;
			_amazonCoreService = amazonCoreService;
			_loggingService = loggingService;
		}

		public async Task UpdateDirectorySubnets()
		{
			using (WsmContext db = _contextFactory.CreateDbContext())
			{
				List<Directory> directories = await db.Directories.ToListAsync();
				foreach (Directory directory in directories)
				{
					// Declared outside the try so the finally block can dispose whichever client
					// is assigned last, including a replacement built from role credentials.
					AmazonEC2Client ec2Client = null;
					try
					{
						// The same config is reused for any role-based client, so both clients
						// target the directory's region with up to 5 adaptive retries and a
						// 5-second timeout.
						AmazonEC2Config clientConfig = new()
						{
							RetryMode = RequestRetryMode.Adaptive,
							MaxErrorRetry = 5,
							Timeout = TimeSpan.FromSeconds(5),
							RegionEndpoint = RegionEndpoint.GetBySystemName(directory.DirectoryRegion)
						};

						ec2Client = new(clientConfig);

						AWSAccount account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == directory.AccountId);

						List<string> subnetIds = new() { directory.Subnet1, directory.Subnet2 };

						DescribeSubnetsRequest describesubnet = new() { SubnetIds = subnetIds };

						// A master account keeps the default credentials; other accounts need
						// assumed-role credentials, and a null result throws so the catch below
						// logs it.
						if (!account.MasterAccount)
						{
							SessionAWSCredentials sessioncreds = await _amazonCoreService.AssumeRole(account.AccountId, account.RoleToAssum) ?? throw new InvalidOperationException("Unable to assume role for account " + account.AccountId);

							// The first client is disposed here because the finally block only
							// disposes the client that replaces it.
							ec2Client.Dispose();
							ec2Client = new AmazonEC2Client(sessioncreds, clientConfig);
						}

						DescribeSubnetsResponse subnetsresult = await ec2Client.DescribeSubnetsAsync(describesubnet);
						List<Subnet> subnets = subnetsresult.Subnets.ToList();
						int workspaces = await db.DirectoryWorkspaces.Where(x => x.DirectoryId == directory.DirectoryId)
							.CountAsync();

						Directory dir = await db
							.Directories
							.FirstOrDefaultAsync(x => x.DirectoryId == directory.DirectoryId && x.DirectoryRegion == directory.DirectoryRegion);

						dir.WorkSpaces = workspaces;

						// The workspace count is saved before the subnet lookups, so it is kept
						// even if a lookup below throws.
						await db.SaveChangesAsync();

						// Each count is matched by subnet ID, not by its position in the response.
						var subnet1FreeIp = subnets.FirstOrDefault(x => x.SubnetId == dir.Subnet1).AvailableIpAddressCount;
						var subnet2FreeIp = subnets.FirstOrDefault(x => x.SubnetId == dir.Subnet2).AvailableIpAddressCount;
						dir.Subnet1FreeIp = subnet1FreeIp;
						dir.Subnet2FreeIp = subnet2FreeIp;

						_amazonCoreService.WriteToFile("EC2 68 Checking IP availability for  " + dir.DirectoryId + " " + DateTime.Now.ToString());

						_loggingService.CreateLog("EC2 68 Checking IP availability for " + dir.DirectoryId, "AmazonEc2Service", "UpdateDirectorySubnets", LoggingSeverity.Low);
						await db.SaveChangesAsync();
					}
					catch (Exception ex)
					{
						// Authorization failures are recognised only by the exception's message
						// text; `continue` still runs the finally block.
						if (ex.Message.Contains("You are not authorized to perform this operation"))
						{
							_amazonCoreService.WriteToFile("EC2 96 Account does not have permission to access EC2 services");

							_loggingService.CreateLog("Account does not have permission to access EC2 services", "AmazonEc2Service",
								"UpdateDirectorySubnets", LoggingSeverity.High, ex);
							continue;
						}

						// Any other failure is logged with the exception's own message, and the
						// next directory is processed.
						_loggingService.CreateLog(ex.Message, "AmazonEc2Service", "UpdateDirectorySubnets", LoggingSeverity.High, ex);
					}
					finally
					{
						ec2Client?.Dispose();
					}
				}
			}
		}
	}
}
