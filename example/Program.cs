// The start: does the host's part. It makes the product's registry root as installing the product
// does, constructs ServerExtension on a server-side interface, and reads commands from standard input,
// one a line (see README.md). Answers go to standard output, logs to standard error.
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using CMCCommon;
using Roundabout;
using Pridelio.Licensing;
using Pridelio.Licensing.ServerClientCommon;

namespace Example
{
    /// <summary>
    /// Every field is static and shared by Main and the command runners. The server side is built
    /// once, and the clients are added by name as commands first mention them.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The server-side interface. Each client joined in Client gets its own client-side
        /// interface attached to this one.
        /// </summary>
        static ExtensionInterface host;
        static ServerExtension server;
        static LicenseHelper helper;
        /// <summary>
        /// joined and clients are keyed by the same client name and always change together: both
        /// gain an entry in Client, and both lose it on "leave". joined keeps the interface so that
        /// "leave" can release it.
        /// </summary>
        static readonly Dictionary<string, ExtensionInterface> joined = new Dictionary<string, ExtensionInterface>();
        static readonly Dictionary<string, ClientExtension> clients = new Dictionary<string, ClientExtension>();

        static void Main()
        {
            // CreateSubKey opens the key if it already exists. The handle is closed at once,
            // because only the key's existence matters here. Writing under HKLM needs elevated
            // rights.
            Registry.LocalMachine.CreateSubKey(CMCCommonDefs.GetStudyRegistryRoot()).Close();
            host = new ExtensionInterface();
            server = new ServerExtension(host);
            // The helper is built on the SWIDs the server reports, so the server must be
            // constructed first.
            helper = new LicenseHelper(server.GetSWIDs());
            helper.eOnLicensesAvailable += (result, licenses) =>
                Console.WriteLine("helper: eOnLicensesAvailable, " + licenses.Count + " licences" + Describe(licenses));

            string line;
            // number counts every line read, blank ones too, so the error message names the right
            // input line. RunClient also passes it as the tag, and client answers echo that tag
            // back.
            for (int number = 1; (line = Console.ReadLine()) != null; number++)
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Blank lines have no words and are skipped without a message. One word is a
                // helper command, such as "validate". Two or more words are a client command, such
                // as "alice aquire 10120".
                if (words.Length > 0 && !(words.Length == 1 ? RunHelper(words[0]) : RunClient(words, number)))
                    Console.WriteLine("line " + number + ": can't use \"" + line + "\"");
            }
            server.Dispose();
            helper.Dispose();
        }

        static bool RunHelper(string command)
        {
            switch (command)
            {
                case "update": server.UpdateLicenses(); Console.WriteLine("server: licences updated"); break;
                case "validate": helper.StartGenericValidationProcess(); break;
                case "internet": helper.StartUpdateLicenseFromInternet(); break;
                case "activate": helper.StartActivationProcess(); break;
                case "reactivate": helper.StartReActivationProcess(); break;
                case "cancel": helper.StartCancellationProcess(); break;
                case "bind": helper.StartBindingProcess(); break;
                case "uninstall": helper.StartUninstallationProcess(); break;
                default: return false;
            }
            return true;
        }

        static bool RunClient(string[] words, int tag)
        {
            // Words after the third are ignored, so "alice count 10120 extra" is accepted.
            string name = words[0], command = words[1], swid = words.Length > 2 ? words[2] : null;
            bool needsSwid = command == "count" || command == "aquire" || command == "release";
            // The check passes only when a SWID is given exactly for count, aquire and release,
            // and the command is one of the six known ones. "bob count" fails with no SWID, "bob
            // list 10120" fails with an unwanted one, and "bob foo" fails as unknown. Because the
            // check runs before Client(name), a rejected line joins no client.
            if (needsSwid != (swid != null) || !(needsSwid || command == "list" || command == "releaseall" || command == "leave"))
                return false;
            // A name seen for the first time is joined here even for "leave", which then releases
            // that new client straight away.
            ClientExtension client = Client(name);
            switch (command)
            {
                case "list": client.QueryAvailableSWIDs(tag); break;
                case "count": client.QueryLicenseCount(tag, swid); break;
                case "aquire": client.AquireLicense(swid, tag); break;
                case "release": client.ReleaseLicense(swid, tag); break;
                case "releaseall": client.ReleaseAllLicenses(); break;
                case "leave":
                    // Releasing the client-side interface removes it from the host, which raises
                    // ClientLeft on the server. Removing the name afterwards means its next use
                    // joins a fresh client with a new id.
                    joined[name].Release();
                    joined.Remove(name);
                    clients.Remove(name);
                    Console.WriteLine(name + ": left");
                    break;
            }
            return true;
        }

        /// <summary>A client name's first use joins a new client to the server.</summary>
        static ClientExtension Client(string name)
        {
            ClientExtension client;
            // Each handler below captures name, so every answer printed is labelled with the
            // client it came to.
            if (clients.TryGetValue(name, out client))
                return client;
            // Each new client-side interface takes the next id from host.
            joined[name] = new ExtensionInterface(host);
            client = clients[name] = new ClientExtension(joined[name]);
            client.LicenseSWIDs += (swids, tag) =>
            {
                // An empty SWID list prints " none". Otherwise each SWID is appended after a
                // space.
                string text = swids.Count == 0 ? " none" : string.Empty;
                foreach (SwidResult s in swids)
                    text += " " + Describe(s);
                Console.WriteLine(name + " [tag " + tag + "] LicenseSWIDs:" + text);
            };
            client.LicenseSWIDCount += (s, tag) => Console.WriteLine(name + " [tag " + tag + "] LicenseSWIDCount: " + Describe(s));
            // A missing licence (null) adds nothing. A present one adds the text from the list
            // form of Describe, which begins with ", ".
            client.LicenseResult += (command, swid, license, result, tag) => Console.WriteLine(name + " [tag " + tag + "] LicenseResult: " +
                command + " " + swid + " " + result + (license == null ? string.Empty : Describe(new List<License> { license })));
            return client;
        }

        static string Describe(SwidResult s)
        {
            return s.SWID + " (total " + s.TotalLicenseCount + ", available " + s.AvailableLicenseCount + ")";
        }

        static string Describe(List<License> licenses)
        {
            string text = string.Empty;
            foreach (License l in licenses)
                text += ", " + l.LicenseName + " for " + l.ProductId + " with " + (l.IsUserLimited ? l.AllowedUsers + " seats" : "unlimited seats");
            return text;
        }
    }
}
