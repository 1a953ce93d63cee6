/*
 * Each test writes licence files through Host, calls Start to build the server, and joins one or
 * more Clients. It then checks the answers those clients record and the seat counts from Seats.
 * Every test but one disposes its Host through using.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using CMCCommon;
using Pridelio.ActivationTool;
using Pridelio.Licensing.ServerClientCommon;
using Pridelio.Shared;
using Xunit;

namespace Pridelio.Licensing.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// All tests hold licences for this SWID unless they choose another one on purpose.
        /// </summary>
        const string Swid = ProductCodes.STUDY_1200;

        [Fact]
        public void StartPoolsTheValidatedLicencesOfTheServersProducts()
        {
            using (Host host = new Host())
            {
                host.License(1, Swid, 10);
                host.License(2, Swid, 20, DateTime.Now.AddYears(1));
                host.License(3, ProductCodes.STUDY_700, 5);
                host.License(4, ProductCodes.STUDY_700, 999);
                host.License(5, ProductCodes.STUDY_700, 5);
                host.License(6, ProductCodes.STUDY_500, 5, DateTime.Now.AddDays(-3));
                host.License(7, "99999", 5);
                Client client = host.Start().Join();

                client.Extension.QueryAvailableSWIDs(null);

                // Swid pools licences 1 and 2, so it shows 10 + 20 = 30 seats, all free. STUDY_700
                // includes the 999-user licence and is expected as -1 for both counts. STUDY_500
                // is left out because its only licence expired three days ago. "99999" is left out
                // too.
                Assert.Equal(new[] { Swid + " 30 30", ProductCodes.STUDY_700 + " -1 -1" },
                    client.Swids.Select(s => s.SWID + " " + s.TotalLicenseCount + " " + s.AvailableLicenseCount));
            }
        }

        [Fact]
        public void ListAndCountGiveSeatsAllowedAndSeatsLeft()
        {
            using (Host host = new Host())
            {
                host.License(1, Swid, 10);
                Client client = host.Start().Join();
                // Three seats taken from 10 leave 7. The list and the count must both show that.
                for (int i = 0; i < 3; i++)
                    client.Aquire(Swid);

                client.Extension.QueryAvailableSWIDs(null);

                SwidResult listed = Assert.Single(client.Swids);
                Assert.Equal(new object[] { Swid, 10, 7 }, new object[] { listed.SWID, listed.TotalLicenseCount, listed.AvailableLicenseCount });
                Assert.Equal(new[] { 10, 7 }, client.Seats(Swid));
                Assert.Equal(Swid, client.Count.SWID);
            }
        }

        [Fact]
        public void AquireHandsOutSeatsUntilNoneAreLeft()
        {
            using (Host host = new Host())
            {
                host.License(1, Swid, 2);
                Client client = host.Start().Join();

                // The tags "first" and 2 come back as Item5 of their answers. The third call sends
                // none, so its tag is null.
                Assert.Equal(Result.Success, client.Aquire(Swid, "first"));
                Assert.Equal(Result.Success, client.Aquire(Swid, 2));
                // With 2 seats both taken, the third call gets OutOfLicenses and no licence
                // (Results[2].Item3 is null).
                Assert.Equal(Result.OutOfLicenses, client.Aquire(Swid));
                // Neither STUDY_700 nor "99999" has a validated licence here.
                Assert.Equal(Result.NoSuchLicense, client.Aquire(ProductCodes.STUDY_700));
                Assert.Equal(Result.NoSuchLicense, client.Aquire("99999"));

                Assert.Equal("Licence 1", client.Results[0].Item3.LicenseName);
                Assert.Null(client.Results[2].Item3);
                Assert.Equal(new object[] { "first", 2, null }, client.Results.Take(3).Select(r => r.Item5));
            }
        }

        [Fact]
        public void ReleaseGivesBackOnlyWhatTheClientHolds()
        {
            using (Host host = new Host())
            {
                host.License(1, Swid, 2);
                Client client = host.Start().Join();
                Client other = host.Join();
                client.Aquire(Swid);

                // other holds nothing, so its release fails even though a seat is out. client's
                // second release fails for the same reason. A SWID with no licence gives
                // NoSuchLicense instead.
                Assert.Equal(Result.Fail, other.Release(Swid));
                Assert.Equal(Result.Success, client.Release(Swid));
                Assert.Equal(Result.Fail, client.Release(Swid));
                Assert.Equal(Result.NoSuchLicense, client.Release(ProductCodes.STUDY_700));
                Assert.Equal(new[] { 2, 2 }, client.Seats(Swid));
            }
        }

        [Fact]
        public void ReleaseAllGivesBackEverySeat()
        {
            using (Host host = new Host())
            {
                host.License(1, Swid, 3);
                Client client = host.Start().Join();
                client.Aquire(Swid);
                client.Aquire(Swid);

                // One Release answer comes back for each seat held, so two successes appear for
                // the two seats taken.
                client.Extension.ReleaseAllLicenses();

                Assert.Equal(2, client.Results.Count(r => r.Item1 == Command.Release && r.Item4 == Result.Success));
                Assert.Equal(new[] { 3, 3 }, client.Seats(Swid));
            }
        }

        [Fact]
        public void SeatsOfALeavingClientGoBackToThePool()
        {
            using (Host host = new Host())
            {
                host.License(1, Swid, 1);
                Client leaving = host.Start().Join();
                Client other = host.Join();
                leaving.Aquire(Swid);

                // Releasing the client-side interface makes the server hear ClientLeft. It then
                // frees the only seat, which other can take.
                leaving.Interface.Release();

                Assert.Equal(Result.Success, other.Aquire(Swid));
            }
        }

        [Fact]
        public void UpdateTellsHoldersToReleaseWhatThePoolLost()
        {
            using (Host host = new Host())
            {
                host.License(1, Swid, 5);
                Client client = host.Start().Join();
                for (int i = 0; i < 3; i++)
                    client.Aquire(Swid);
                // After the list is cleared, only licence 2, with 1 seat, is validated, although
                // licence 1's file is still on disk. UpdateLicenses shrinks the pool from 5 to 1.
                // The client holding 3 seats is told to release 2, which leaves total 1 and
                // available 0.
                ActivationToolForm.ValidatedLicenseFiles.Clear();
                host.License(2, Swid, 1);

                host.Server.UpdateLicenses();

                Assert.Equal(2, client.Results.Count(r => r.Item1 == Command.Release && r.Item4 == Result.Success));
                Assert.Equal(new[] { 1, 0 }, client.Seats(Swid));
            }
        }

        [Fact]
        public void DisposeReleasesTheInterface()
        {
            // No using block here, because the client is used after the Host is disposed.
            Host host = new Host();
            host.License(1, Swid, 1);
            Client client = host.Start().Join();

            host.Dispose();

            client.Extension.AquireLicense(Swid, null);
            // Disposing the server releases its interface, so the request gets no answer at all.
            Assert.Empty(client.Results);
        }

        [Fact]
        public void GraderModeThrowsTheLicensedSwidsAway()
        {
            using (Host host = new Host())
            using (RegistryKey root = Registry.LocalMachine.CreateSubKey(CMCCommonDefs.GetStudyRegistryRoot()))
            {
                host.License(1, Swid, 10);
                // The value named by this lookup is set to 1 before Start. With it set, the server
                // is expected to drop Swid from what it offers even though a licence exists.
                root.SetValue(StringLookup.Get(303988329), 1);
                try
                {
                    Client client = host.Start().Join();

                    client.Extension.QueryAvailableSWIDs(null);

                    Assert.DoesNotContain(client.Swids, s => s.SWID == Swid);
                    Assert.Equal(Result.NoSuchLicense, client.Aquire(Swid));
                }
                finally
                {
                    // The value is removed in finally because the key is machine-wide and shared
                    // by every test.
                    root.DeleteValue(StringLookup.Get(303988329));
                }
            }
        }

        [Fact]
        public void WithoutValidatedLicencesNothingIsHandedOut()
        {
            using (Host host = new Host())
            {
                // With no validated licence files, the list is empty and no aquire can succeed.
                Client client = host.Start().Join();

                client.Extension.QueryAvailableSWIDs(null);

                Assert.Empty(client.Swids);
                Assert.Equal(Result.NoSuchLicense, client.Aquire(Swid));
            }
        }
    }
}
