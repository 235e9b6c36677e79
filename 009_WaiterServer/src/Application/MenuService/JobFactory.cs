/*
 * Lets Quartz create jobs by resolving each fired trigger's job type from the service provider, so
 * job constructors get their dependencies injected.
 */
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Spi;
using System;

namespace WaiterServer.Application.MenuService
{
	/// <summary>
	/// Factory for creating jobs (menu update)
	/// </summary>
	[Transient]
	public class JobFactory : IJobFactory
	{
		private readonly IServiceProvider _services;

		public JobFactory(IServiceProvider services)
		{
			_services = services;
		}

		public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
		{
			// GetRequiredService throws if the job type is not registered with the container.
			return (IJob)_services.GetRequiredService(bundle.JobDetail.JobType);
		}

		public void ReturnJob(IJob job)
		{
		}
	}
}
