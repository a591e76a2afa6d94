/*
 * Tests JobEntry rules that run without a store: choosing a timeout, deciding when a dispatched
 * job has timed out, reading metadata flags, counting attempts, hashing copies, and hiding or
 * encrypting the password argument, all on jobs built with Store.Job.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using Xunit;

namespace Tests
{
    public class JobRulesTests
    {
        [Fact]
        public void TimeoutsFollowMetadataThenFunctionClass()
        {
            var install = Store.Job("m1", "pkg.install");
            install.AppendFunction("nisysmgmt.restart", new List<object>());
            // A null argument list must still add an Arg slot, as the count check below needs Fun
            // and Arg equal in length.
            install.AppendFunction("pkg.remove", null);
            var unregister = Store.Job("m1", "nisysmgmt.unregister");
            unregister.Config.Tgt = new List<string>(new string[10]);
            var explicitTimeout = Store.Job("m1", "pkg.install");
            explicitTimeout.Metadata["timeout"] = 5L;

            // Without timeout metadata the install job expects a full day, 24*60*60 = 86400
            // seconds, while ten targets give the unregister job 50 and a plain ping gets 30.
            Assert.Equal(24 * 60 * 60, install.GetJobTimeout());
            Assert.Equal(install.Config.Fun.Count, install.Config.Arg.Count);
            Assert.Equal(50, unregister.GetJobTimeout());
            // The metadata timeout of 5 overrides the function-based choice.
            Assert.Equal(5, explicitTimeout.GetJobTimeout());
            Assert.Equal(30, Store.Job("m1", "test.ping").GetJobTimeout());
        }

        [Fact]
        public void ADispatchedJobInProgressTimesOut()
        {
            var job = Store.Job("m1", "test.ping", JobState.InProgress);
            Assert.False(job.IsJobTimedOut());

            // Backdating the dispatch one minute puts the ping past its 30 seconds.
            job.DispatchedTimestamp = DateTime.Now.AddMinutes(-1);
            Assert.True(job.IsJobTimedOut());

            // A timeout of -1 switches the check off.
            job.Metadata["timeout"] = -1L;
            Assert.False(job.IsJobTimedOut());
        }

        [Fact]
        public void ReadsFlagsAndCountsAttempts()
        {
            var job = Store.Job("m1", "test.ping");
            job.Metadata["_hidden"] = true;
            job.Metadata["minion_boot_time"] = "boot";

            Assert.True(job.IsQueuedJob());
            Assert.True(job.IsHidden());
            Assert.False(job.DeleteOnSuccess());
            Assert.Equal(Store.Org, job.GetOrgId());
            Assert.False(job.HasNetworkSettingsSet());
            Assert.Null(job.GetNetworkSettings());
            // A new job already counts as attempt 1.
            Assert.Equal(1, job.GetAttemptCount());
            job.IncrementAttemptCount();
            Assert.Equal(2, job.GetAttemptCount());
        }

        [Fact]
        public void AJobIsHashedBeforeStorageAssignsItsId()
        {
            var job = Store.Job(null, "test.ping");

            // The copy must be found in the set while Jid is still unassigned, so hashing and
            // equality cannot depend on a stored id.
            Assert.Contains(new JobEntry(job), new HashSet<JobEntry> { job, new JobEntry() });
        }

        [Fact]
        public void HidesAndEncryptsThePassword()
        {
            var provider = new AESSystemsManagementEncryptionProvider("0123456789abcdef0123456789abcdef");
            var job = Store.Job("m1", "nisysmgmt.set_superuser_password");
            job.Config.Arg[0].Add("secret");

            var encrypted = (string)job.EncryptSensitiveData(provider).Config.Arg[0][0];
            Assert.NotEqual("secret", encrypted);
            // Two encryptions of the same value are expected to differ, yet decryption still
            // restores it.
            Assert.NotEqual(encrypted, provider.Encrypt("secret"));
            Assert.Equal("secret", job.DecryptSensitiveData(provider).Config.Arg[0][0]);
            Assert.Equal("********", job.HideSensitiveData().Config.Arg[0][0]);
            Assert.Throws<ArgumentNullException>(() => provider.Encrypt(""));
        }
    }
}
