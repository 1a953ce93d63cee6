using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using CMCCommon;
using Pridelio.ActivationTool;
using Pridelio.Licensing;
using Pridelio.Licensing.ServerClientCommon;
using Roundabout;

namespace Pridelio.Licensing.Tests
{
    /// <summary>
    /// Joins the parts as the example does: a ServerExtension on the Roundabout stand-in, clients
    /// joined to it, and licence files that the test writes and hands to the activation stand-in.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// A fresh Guid-named folder under the temp path, so each Host writes its files in its own
        /// place.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Created with no server on it; Start adds one. HelperTests use a Host without ever
        /// calling Start.
        /// </summary>
        public readonly ExtensionInterface Interface = new ExtensionInterface();
        public ServerExtension Server;

        public Host()
        {
            Directory.CreateDirectory(_dir);
            Registry.LocalMachine.CreateSubKey(CMCCommonDefs.GetStudyRegistryRoot()).Close();
            // ValidatedLicenseFiles is static, so clearing it keeps files registered by an earlier
            // Host out of this one.
            ActivationToolForm.ValidatedLicenseFiles.Clear();
        }

        /// <summary>Writes &lt;id&gt;.xml and hands it to the activation stand-in as validated.</summary>
        public string License(int id, string swid, int users, DateTime? expires = null)
        {
            // A licence is time-limited only when expires is given. Without it, the date field
            // still holds the current time but is marked not limited.
            string limited = expires.HasValue ? "true" : "false";
            // The sortable pattern writes no time zone.
            string date = (expires ?? DateTime.Now).ToString("yyyy-MM-ddTHH:mm:ss");
            return File(id + ".xml", "<License><HashList>a|b</HashList><ClientFeatures>3</ClientFeatures>" +
                "<ExpirationDate><IsTimeLimited>" + limited + "</IsTimeLimited><Date>" + date + "</Date></ExpirationDate>" +
                "<MaximumAvailableUsers>" + users + "</MaximumAvailableUsers><AssociatedProducts><PrimaryProductSWID>" + swid +
                "</PrimaryProductSWID><PrimaryProductCode>P" + swid + "</PrimaryProductCode></AssociatedProducts>" +
                "<LicenseName>Licence " + id + "</LicenseName><AssociatedLicensee><LegalName>Licensee</LegalName></AssociatedLicensee></License>");
        }

        /// <summary>
        /// Any text is accepted, so tests can also register a file that is not a valid licence.
        /// </summary>
        public string File(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            System.IO.File.WriteAllText(path, text);
            ActivationToolForm.ValidatedLicenseFiles.Add(path);
            return path;
        }

        public Host Start()
        {
            Server = new ServerExtension(Interface);
            return this;
        }

        public Client Join()
        {
            // Each Join makes a new client-side interface with the next id from Interface.
            return new Client(new ExtensionInterface(Interface));
        }

        public void Dispose()
        {
            // Server stays null when Start was never called.
            if (Server != null)
                Server.Dispose();
            ActivationToolForm.ValidatedLicenseFiles.Clear();
            // A recursive delete, so the licence files go with the folder.
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>A ClientExtension with what it heard.</summary>
    public sealed class Client
    {
        public readonly ExtensionInterface Interface;
        public readonly ClientExtension Extension;
        /// <summary>
        /// Each answer is stored as command, SWID, licence (null when none), result and the tag
        /// that was sent.
        /// </summary>
        public readonly List<Tuple<Command, string, License, Result, object>> Results = new List<Tuple<Command, string, License, Result, object>>();
        public List<SwidResult> Swids;
        public SwidResult Count;

        public Client(ExtensionInterface joined)
        {
            Interface = joined;
            Extension = new ClientExtension(joined);
            Extension.LicenseResult += (command, swid, license, result, tag) => Results.Add(Tuple.Create(command, swid, license, result, tag));
            Extension.LicenseSWIDs += (swids, tag) => Swids = swids;
            Extension.LicenseSWIDCount += (count, tag) => Count = count;
        }

        public Result Aquire(string swid, object tag = null)
        {
            Extension.AquireLicense(swid, tag);
            // This reads the last answer recorded. If no answer arrived, it throws on an empty
            // list or returns an earlier result.
            return Results[Results.Count - 1].Item4;
        }

        public Result Release(string swid)
        {
            Extension.ReleaseLicense(swid, null);
            return Results[Results.Count - 1].Item4;
        }

        /// <summary>Seats allowed and seats left of the SWID, as QueryLicenseCount answers.</summary>
        public int[] Seats(string swid)
        {
            Extension.QueryLicenseCount(null, swid);
            // Count holds the latest LicenseSWIDCount answer; the array is { total, available }.
            return new[] { Count.TotalLicenseCount, Count.AvailableLicenseCount };
        }
    }
}
