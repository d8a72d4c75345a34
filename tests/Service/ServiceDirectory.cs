using System.Linq;
using System.Security.Cryptography;
using GalteMex.ActiveDirectory.Library;

namespace Security.Tests.Service
{
    /// <summary>
    /// What the service tests use of the directory stand-in's seed: its AD LDS instance, a domain
    /// user with a password, and how a membership connection string names the domain.
    /// </summary>
    public static class ServiceDirectory
    {
        public const string InstanceHostAndPort = "localhost:50000";
        public const string UserName = "alice";
        public const string UserPassword = "Alice#2024";
        public const string ConnectionString = "LDAP://localhost:389/DC=galtemex,DC=test";

        /// <summary>An HOTP token with the given seed (counter 0) in the partition, assigned to the user.</summary>
        public static void AddHotpToken(GalteMexConfigurationSet configSet, string partitionDN, string serial, byte[] seed, string userName)
        {
            GalteMexPartition partition = configSet.GetPartition(partitionDN);
            var record = new NewTokenImportRecord(serial, ObjectClass.galtemexHOTPToken)
                .AddAttribute("galtemexSerialNumber", serial)
                .AddAttribute("galtemexBlob", seed);
            record.rawData = seed;
            partition.GetRootTokensContainer().Import(record);
            IToken token = partition.GetTokens("(galtemexSerialNumber=" + serial + ")").Single();
            token.AssignTo(userGrabber.GetGUID(userName));
        }

        /// <summary>The key-encryption key and customer id for hosted soft tokens, as a KEK file import sets them.</summary>
        public static void AddSoftTokenKek(GalteMexConfigurationSet configSet, string partitionDN)
        {
            TokensContainer root = configSet.GetPartition(partitionDN).GetRootTokensContainer();
            root.Import(new HostedSoftTokensKeyImportRecord(TripleDES.Create().Key));
            root.Import(new HostedSoftTokensKeyImportRecord("service-tests"));
        }
    }
}
