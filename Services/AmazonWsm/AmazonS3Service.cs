/*
 * Builds an S3 client for one account, taking its region and credentials from the account's stored
 * record. When the account has a cost bucket, its default region replaces the region passed in.
 * Non-master accounts get credentials from an assumed role. If that step fails, the error is
 * written to file, the client is disposed and the exception is rethrown. Otherwise the caller
 * receives the client and must dispose it.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Models;
using Microsoft.EntityFrameworkCore;
using Models.Context;

namespace Services.AmazonWsm
{
	public class AmazonS3Service : IAmazonS3Service
	{
		private readonly ILoggingService _loggingService;
		private readonly IDbContextFactory<WsmContext> _contextFactory;
		private readonly IAmazonCoreService _amazonCoreService;

		public AmazonS3Service(ILoggingService logginService, IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService)
		{
			_loggingService = logginService;
			_contextFactory = contextFactory;
			_amazonCoreService = amazonCoreService;
		}
		
		public async Task<AmazonS3Client> GetS3Client(string account, string region)
		{
			using (WsmContext db = _contextFactory.CreateDbContext())
			{
				AWSAccount awsaccount = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
				// For example, a call with "us-east-1" for an account whose CostBucket is set and
				// DefaultRegion is "eu-west-1" yields a client for eu-west-1.
				if (!string.IsNullOrEmpty(awsaccount.CostBucket))
				{
					region = awsaccount.DefaultRegion;
				}
			}
			AmazonS3Config clientConfig = new()
			{
				MaxErrorRetry = 5,
				RegionEndpoint = RegionEndpoint.GetBySystemName(region),
				ThrottleRetries = true
			};


			// This client uses default credentials and is replaced below only for non-master
			// accounts.
			AmazonS3Client client = new(clientConfig);

			try
			{
				using (WsmContext db = _contextFactory.CreateDbContext())
				{
					bool master = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account).MasterAccount;
					if (!master)
					{
						AWSAccount sourcerole = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
						// A null result becomes an exception, which the catch below logs and
						// rethrows.
						SessionAWSCredentials sessioncreds = await _amazonCoreService.AssumeRole(sourcerole.AccountId, sourcerole.RoleToAssum) ?? throw new InvalidOperationException("Unable to assume role for account " + account);
						client.Dispose();
						client = new AmazonS3Client(sessioncreds, clientConfig);
					}
				}

			}
			catch (Exception e)
			{
				_amazonCoreService.WriteToFile("AS1222 Getting S3 client for account " + account + " " + e.Message + " " + DateTime.Now.ToString());
				// The client is disposed before rethrowing, since the caller never receives it.
				client.Dispose();
				throw;
			}

			return client;
		}

	}
}
