// Stands in for the product's installer, which is not in the sources. It runs the product's own setup
// code (GalteMex.ActiveDirectory.Library) on the GalteMex instance of the directory stand-in: the
// configuration (Setup.ConfigureConfigurationPartition), one partition (GalteMexConfigurationSet.NewPartition,
// which runs Setup.ConfigureApplicationPartition), the default domain's admin instance
// (DomainContext.AdminInstance, which points the domain at the instance's SCP) and that domain's partition
// (GalteMexConfigurationSet.SetFirstPartitionForDomain). Running it again changes nothing already set up.
using System;
using System.IO;
using System.Linq;
using GalteMex.ActiveDirectory.Library;

namespace InstallerStandIn
{
	public static class Installer
	{
		/// <summary>Installs on the instance at hostAndPort ("host:port"); returns the partition's DN.</summary>
		public static string Install(string hostAndPort, TextWriter output)
		{
			Setup.ConfigureConfigurationPartition("LDAP://" + hostAndPort + "/");
			output.WriteLine("configuration set up on " + hostAndPort);

			using (var configSet = new GalteMexConfigurationSet(hostAndPort))
			{
				GalteMexPartition partition = configSet.Partitions.FirstOrDefault();
				if (partition == null)
				{
					partition = configSet.NewPartition();
					output.WriteLine("partition created: " + partition.DN);
				}
				else
					output.WriteLine("partition present: " + partition.DN);

				using (var domain = new DomainContext())
				{
					domain.AdminInstance = configSet.ThisServer;
					output.WriteLine("admin instance of " + domain.DnsName + ": " + domain.AdminInstance.HostAndPort);
					configSet.SetFirstPartitionForDomain(domain, partition);
					output.WriteLine("domain " + domain.DnsName + " mapped to " + configSet.GetFirstPartitionForDomain(domain).DN);
				}
				return partition.DN;
			}
		}
	}
}
