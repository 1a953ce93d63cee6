using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using CMCCommon;
using Logger;
using Roundabout;
using Pridelio.Shared;
using Pridelio.Licensing.ServerClientCommon;

namespace Pridelio.Licensing
{
    /// <summary>
    /// Server extension implements the SMLR server logic.
    /// It hands out licenses to the clients and takes them back.
    /// When the server has no valid licenses, trial licenses
    /// are added to the license pool.
    /// </summary>
    public class ServerExtension : IDisposable
    {
        /// <summary>
        /// Created in the constructor and never replaced, so it also serves as the lock that
        /// serialises license updates and the helper's callback.
        /// </summary>
        LicenseHelper mLicenseHelper;
        ExtensionInterface mInterface;
        /// <summary>
        /// Set by OnLicensesAvailableHandler once a new pool is in place; Wait polls it and clears
        /// it afterwards.
        /// </summary>
        bool mLicenseCheckCompleted;
        /// <summary>
        /// Makes sure an empty license list triggers only one Internet fetch; any later result,
        /// empty or not, is then accepted as the pool.
        /// </summary>
        bool mAlreadyAttemptedInternetValidation;

        // SWIDs 
        // Holds a list of all SWIDs that are supported by this license management
        // solution. This SWIDs exist only on the server. Once the clients requests
        // (Command.ListSWIDs) the server gives the client the SWIDs of its license pool.
        // The server uses the soft version of the SWIDs.
        private string[] mSWIDsArray = new string[] { ProductCodes.STUDY_1200,
                                                      ProductCodes.STUDY_700, 
                                                      ProductCodes.STUDY_500,
                                                      ProductCodes.STUDY_PRIMARY,
                                                      ProductCodes.SINCLAIR_VOICENET
                                                    };
      
        // Holds the License information that is handles by this exteension.
        // These license objecs arrive from either one of the following sources:
        //   * External: Pridelio WEB server, file, etc.
        //   * Internal, such as Trial or Silver licenses.
        private Dictionary<string, License> mSWIDToLicenseObject;

        // Holds the count of all Licenses that this license server posses.
        // The first string is the SWID. The int counts the number of available
        // licenses that still remain on the server to be worked on.
        // A value of -1 indicates and unlimited number of licenses.
        // A value of zero indicates that there are no more licenses to aquire for this SWID.
        private Dictionary<string, int> mLicenses;
        
        /** Holds a connection between a client and each one of the licenses it aquired.
         *  Clients can lose connection any time, and in which case all the licenses they
         *  posses must be released back to the license pool.
         */
        private Dictionary<IClient, Dictionary<string, int>> mClientsAndLicences;
        
        /// <summary>
        /// The events are hooked before the first UpdateLicenses, so clients can reach ReceiveData
        /// before any pool exists and get NoSuchLicense until then.
        /// </summary>
        public ServerExtension(ExtensionInterface i)
        {
            mInterface = i;
            mInterface.DataReceived += ReceiveData;
            mInterface.ClientLeft += ClientLeft;

            mSWIDToLicenseObject = new Dictionary<string, License>();
            mLicenses = new Dictionary<string, int>();
            mClientsAndLicences = new Dictionary<IClient, Dictionary<string, int>>();
                       
            // The helper gets the same SWID array that IsOurSWID checks against, so it validates
            // exactly the products this server hands out.
            mLicenseHelper = new LicenseHelper(mSWIDsArray);
            mLicenseHelper.eOnLicensesAvailable += OnLicensesAvailableHandler;
                       
            // Blocks the constructor for up to 5 seconds while the first validation runs.
            this.UpdateLicenses();
        }

        private bool IsSLGraderServer()
        {
            // A missing value reads as 0, so grader mode is on only when the value is exactly 1.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(CMCCommonDefs.GetStudyRegistryRoot(), false);
            int slGraderMode = (int)key.GetValue(StringLookup.Get(303988329), 0);
            key.Close();
            return 1 == slGraderMode;
        }

        /// <summary>
        /// This method is called by the LicenseHelper object thread
        /// when the license helper has finished check all licenses posessed by the
        /// system. If the license helper detects that no licenses exist at all
        /// it attempts fetching licenses from the Internet.
        /// </summary>
        /// <param name="result">The validation result.</param>
        /// <param name="licenses">The licenses found, or null.</param>
        private void OnLicensesAvailableHandler(ValidationResult result, List<License> licenses)
        {
            // Check if the licenses param is null, this means the License thread didn't
            // manage to do it's work and there are no valid (if any) licenses in the system
            if (licenses == null)
            {
                // The Internet-attempt flag is cleared so that a later empty result may try the
                // Internet again.
                Logger.LoggerClient.Log.LogWarning(this.GetType(), "licenses array is null, no licenses...");
                lock (mLicenseHelper)
                {
                    mAlreadyAttemptedInternetValidation = false;
                }
                return;
            }

            // If the license list is empty and this is the first time then we
            // attempt fetching licenses from the Internet.
            if (licenses.Count == 0 && !mAlreadyAttemptedInternetValidation)
            {
                // Returns without touching mLicenses; the pool is rebuilt only when the helper
                // reports again after the Internet fetch.
                lock (mLicenseHelper)
                {
                    Logger.LoggerClient.Log.LogWarning(this.GetType(), "no licenses found, ServerExtension will reevaluate licenses...");
                    Logger.LoggerClient.Log.LogWarning(this.GetType(), "Attempting to fetch licenses from the Internet...");
                    mAlreadyAttemptedInternetValidation = true;

                    mLicenseHelper.StartUpdateLicenseFromInternet();
                    return;
                }                               
            }

            lock (mLicenseHelper)
            {
                // Everything from here builds newLicenses on the side; clients keep using the old
                // mLicenses until the swap at the end.
                mAlreadyAttemptedInternetValidation = false;

                Dictionary<string, int> newLicenses = new Dictionary<string, int>();

                Logger.LoggerClient.Log.LogInformation(this.GetType(), "New license list:");

                // The License objects are rebuilt from scratch, so AllowedUsers and IsUserLimited
                // written into them below reflect only this round.
                mSWIDToLicenseObject.Clear();
                Logger.LoggerClient.Log.LogInformation(this.GetType(), "Licenses count=" + licenses.Count);
                // If one license throws, the ones merged before it are kept and the rest are
                // skipped; the pool is still installed with what was built.
                try
                {
                    foreach (License license in licenses)
                    {
                        // Only products listed in mSWIDsArray enter the pool, so later lookups by
                        // SWID always go through IsOurSWID-approved keys.
                        if (IsOurSWID(license.ProductId) == false)
                        {
                            Logger.LoggerClient.Log.LogInformation(this.GetType(), "Non Study SWID: " + license.ProductId);
                            continue;
                        }

                        Logger.LoggerClient.Log.LogInformation(this.GetType(), "License: " + license.ToString());
                    
                        // license.ProductID is the soft int SWID regardless of what is the underlying 
                        // license.Version (soft or hard). SWIDs are handled as soft.
                        if (!newLicenses.ContainsKey(license.ProductId)) // Primary usage
                        {
                            /* We're using the AllowedUsers member of the License object.
                            * If the license is not user limited we put -1. Otherwise, if it's
                            * the first time we're adding this license object we put the 
                            * AllowedUsers as it is in the license object.
                            */
                            if (license.IsUserLimited)
                                newLicenses.Add(license.ProductId, license.AllowedUsers);
                            else
                                newLicenses.Add(license.ProductId, -1);
                        
                            // Only the first License object for a SWID is stored; later ones only
                            // change its counts, so clients receive this object with the merged
                            // totals.
                            mSWIDToLicenseObject.Add(license.ProductId, license);
                        }
                        else // Out current license is already registered in the system.
                        {
                            // Check our license's AllowedUsers. If we're not user limited or the registered license
                            // is unlimited, it overrides all previous licenses.
                            if (!license.IsUserLimited || newLicenses[license.ProductId] == -1)
                            {
                                // Unlimited always wins: once any license for a SWID is unlimited,
                                // no later limited license can bring the count back.
                                newLicenses[license.ProductId] = -1;
                                mSWIDToLicenseObject[license.ProductId].AllowedUsers = -1;
                                mSWIDToLicenseObject[license.ProductId].IsUserLimited = false;
                            }
                            else
                            {
                                // Limited licenses for the same SWID add up, e.g. 10 seats then 20
                                // seats give 30. The loop finds the single matching key, so count
                                // = new seats + seats so far.
                                int count = 0;
                                count += license.AllowedUsers;
                                foreach (KeyValuePair<string, int> pair in newLicenses)
                                {
                                    if (pair.Key.Equals(license.ProductId))
                                    { 
                                        count += pair.Value;
                                    }
                                }
                                newLicenses[license.ProductId] = count;
                                mSWIDToLicenseObject[license.ProductId].AllowedUsers = count;
                                mSWIDToLicenseObject[license.ProductId].IsUserLimited = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the cause is logged; the merge stops and the partly built pool goes on.
                    Logger.LoggerClient.Log.LogError(this.GetType(), StringLookup.Get(303987053) + ex.ToString());
                }

                // Grader mode throws away every loaded license and offers only the 5-seat Silver
                // license.
                if (IsSLGraderServer())
                {   // Silver Grader server. Replace all licenses with the Silver license.
                    mSWIDToLicenseObject.Clear();
                    newLicenses.Clear();
                    AddSilverLicense(newLicenses);
                }
                else if (!ValidateServerWorksWithValidLicenses())
                {   
                    // Add Trial licenses to the system.
                    AddTrialLicenses(newLicenses);
                }

                // The counts logged here are totals before subtracting licenses that clients
                // already hold.
                Logger.LoggerClient.Log.LogInformation(this.GetType(), "Now we will see how many already aquired licenses we have out there...");
                // Lets iterate over all licenses and eliminate already aquired licenses from the msg.
                foreach (KeyValuePair<string, int> pair in newLicenses)
                {
                    Logger.LoggerClient.Log.LogInformation(this.GetType(),
                        "License SWID:" + pair.Key +
                        "\tlicense count=" + pair.Value);
                }
                    
                // Lock order is mLicenses then mClientsAndLicences, the same as ClientLeft;
                // keeping that order avoids the two threads each holding one lock.
                lock (mLicenses)
                {
                    lock (mClientsAndLicences)
                    {
                        Dictionary<IClient, Dictionary<string, int>>.Enumerator enumClientSWID;
                        enumClientSWID = mClientsAndLicences.GetEnumerator();

                        Logger.LoggerClient.Log.LogInformation(this.GetType(), "Now we'll connect old licenses with new licenses...");
                        while (enumClientSWID.MoveNext())
                        {
                            List<KeyValuePair<string, int>>.Enumerator enumLicenceList;
                            // The client's SWID map is copied into a list because
                            // AlterLicenseCount below changes it, which would break direct
                            // enumeration of that map.
                            enumLicenceList = new List<KeyValuePair<string, int>>(enumClientSWID.Current.Value).GetEnumerator();
                            while (enumLicenceList.MoveNext())
                            {
                                Logger.LoggerClient.Log.LogInformation(this.GetType(), "Licenses aquired by " +
                                    enumClientSWID.Current.Key.ToString() + "\tSWID=" + enumLicenceList.Current.Key +
                                    "\tCount=" + enumLicenceList.Current.Value);
                                // Check if license exists in new licenses available in system.
                                if (newLicenses.ContainsKey(enumLicenceList.Current.Key))
                                {
                                    Logger.LoggerClient.Log.LogInformation(this.GetType(), "license in new licenses array. SWID=" + enumLicenceList.Current.Key +
                                        StringLookup.Get(303986847));

                                    // So far we've copied the Licenses->Clients contents to the new licenses
                                    // pendding list. Question is where do we have to subtract listed licenses
                                    // of specific client from the new licenses pending list
                                    int newLicensesCount = newLicenses[enumLicenceList.Current.Key];
                                    int usedLicenseCount = enumLicenceList.Current.Value;
                                    int errNotEnoughLicenses = 0;

                                    // Tricky part. Now we need to check if we don't exceed allowed used licenses
                                    // aquired by client X
                                    if (newLicensesCount != -1)
                                    {
                                        // Example: 3 seats in the new pool and the client holds 5:
                                        // the pool goes to 0, errNotEnoughLicenses is 2, and the
                                        // client is asked to give back 2.
                                        if (usedLicenseCount > newLicensesCount)
                                        {
                                            errNotEnoughLicenses = usedLicenseCount - newLicensesCount;
                                            newLicensesCount = 0;
                                        }
                                        else
                                        {
                                            newLicensesCount -= usedLicenseCount;
                                        }

                                        // Update our new licenses array.
                                        Logger.LoggerClient.Log.LogInformation(this.GetType(),
                                                "mLicenses=" + enumLicenceList.Current.Key +
                                                "\tnewLicenseCount=" + newLicensesCount +
                                                "\tusedLicenseCount=" + usedLicenseCount +
                                                "\terrNotEnoughLicenses=" + errNotEnoughLicenses);

                                        // The reduced count is written back at once, so the next
                                        // client holding the same SWID is charged against what is
                                        // left.
                                        newLicenses[enumLicenceList.Current.Key] = newLicensesCount;

                                        // Now we check if we've exceed the maximum avaiable licenses in the system.
                                        if (errNotEnoughLicenses > 0)
                                        {
                                            Logger.LoggerClient.Log.LogInformation(this.GetType(),
                                                StringLookup.Get(303986760) + errNotEnoughLicenses +
                                                StringLookup.Get(303986726) + enumClientSWID.Current.Key);

                                            // The client is sent one Release result for each
                                            // license it must give up.
                                            for (int j = 0; j < errNotEnoughLicenses; j++)
                                            {
                                                SendResult(enumClientSWID.Current.Key, enumLicenceList.Current.Key,
                                                               null, Command.Release, Result.Success, null);
                                            }
                                            // Remove N licenses from user's count in mClients list.
                                            AlterLicenseCount(enumClientSWID.Current.Key,
                                                                  enumLicenceList.Current.Key,
                                                                  -errNotEnoughLicenses, false);
                                        }
                                    }
                                }
                                else
                                {
                                    // We've found a situation where a SWID of an aquired
                                    // license does not exist in the new License list. 

                                    Logger.LoggerClient.Log.LogInformation(this.GetType(),
                                        "new licenses doesn't contain key of " + enumLicenceList.Current.Key +
                                        StringLookup.Get(303987702) + enumClientSWID.Current.Key);

                                    // We must now remove all user's license pendding count
                                    AlterLicenseCount(enumClientSWID.Current.Key,
                                                      enumLicenceList.Current.Key,
                                                      -(enumLicenceList.Current.Value), false);

                                    // We also have to loop (enumLicenceList.Current.Value) times over
                                    // the client trying to release all the licenses it has aquired.
                                    for (int i = 0; i < enumLicenceList.Current.Value; i++)
                                    {
                                        SendResult(enumClientSWID.Current.Key,
                                                        enumLicenceList.Current.Key, 
                                                        null, 
                                                        Command.Release, 
                                                        Result.Success, 
                                                        null);
                                    }
                                }
                            }
                        }
                    } // lock (mClientsAndLicences)
                }// lock(mLicenses)

                Logger.LoggerClient.Log.LogInformation(this.GetType(), "Now we display available licenses...");
                // Display avaiable licenses after corrections performed durings server's operation.
                foreach (KeyValuePair<string, int> pair in newLicenses)
                {
                    Logger.LoggerClient.Log.LogInformation(this.GetType(),
                        "License SWID:" + pair.Key +
                        "\tlicense count=" + pair.Value);
                }

                // This log loop runs outside the mClientsAndLicences lock.
                Dictionary<IClient, Dictionary<string, int>>.Enumerator enumClientsAndLicences;
                enumClientsAndLicences = mClientsAndLicences.GetEnumerator();
                Logger.LoggerClient.Log.LogInformation(this.GetType(), "For debuggind purpose list the clients with their respective licenses...");
                while (enumClientsAndLicences.MoveNext())
                {
                    string licenseList = string.Empty;

                    foreach (KeyValuePair<string, int> pair in enumClientsAndLicences.Current.Value)
                    {
                        licenseList += pair.Key + ":" + pair.Value + StringLookup.Get(303987560);
                    }

                    Logger.LoggerClient.Log.LogInformation(this.GetType(),
                        "Client:" + enumClientsAndLicences.Current.Key +
                        "\tLicenses pending: " + licenseList);
                }

                // Replace licenses with updated list.
                mLicenses = newLicenses;

                // Recored that licenses have indeed checked.
                mLicenseCheckCompleted = true;
            }
        }

        /// <summary>
        /// We need to release the license object
        /// to avoid sockets leaks.
        /// </summary>
        public void Dispose()
        {
            // Clearing mInterface makes a second Dispose skip the interface release.
            if (mInterface != null)
            {
                mInterface.Release();
                mInterface = null;
            }

            if (mLicenseHelper != null)
            {
                mLicenseHelper.Dispose();
            }
        }
         
        /// <summary>
        /// Starts validating the licenses posessed by the server and
        /// waits up to 5 seconds for the license helper to report them.
        /// </summary>
        public void UpdateLicenses()
        {            
            // Every exception is swallowed, so a failed validation leaves the previous pool as it
            // was.
            try
            {
                // Holding mLicenseHelper here keeps the Internet-attempt flag and pool rebuild
                // from being started again while this update waits.
                lock (mLicenseHelper)
                {
                    Logger.LoggerClient.Log.LogInformation(this.GetType(), "Going to update licenses, clients might be put on hold...");
                    // Starts the helper; its result arrives through OnLicensesAvailableHandler.
                    mLicenseHelper.StartGenericValidationProcess();
                    // Wait for 5 seconds, if not all licenses as completed as expected.
                    Wait(5 * 1000);
                     
                    Logger.LoggerClient.Log.LogInformation(this.GetType(), "Finished updating licenses...");
                }                
            }
            catch (Exception)
            {
            }
        }
        
        // Wait expects the interval in milliseconds. So the 5000 will create a
        // wait for 5 seconds.
        private void Wait(int interval)
        {
            // Wait for at least some seconds for the helper to notify us on available licenses
            while (!mLicenseCheckCompleted && interval > 0)
            {
                // Checks every 100 ms; 5000 gives at most 50 checks. A negative or zero interval
                // does not wait at all.
                interval -= 100;
                Thread.Sleep(100);
            }

            // Reset the flag for the next license validation.
            this.mLicenseCheckCompleted = false;
        }
        
        /// <summary>
        /// This method is triggered by the basic extension whenever a client leaves
        /// the server.
        /// Algorithm: Check if the mClientAndLicenses member has a connection with
        /// the client that has just left. If so we need to release all licenses the
        /// client holds so other clients can have them for their usage.
        /// </summary>
        /// <param name="client">The client that the event is wrapped with.</param>
        private void ClientLeft(IClient client)
        {
            // Same lock order as the reconciliation in OnLicensesAvailableHandler.
            lock (mLicenses)
            {
                lock (mClientsAndLicences)
                {
                    if (mClientsAndLicences.ContainsKey(client))
                    {
                        Logger.LoggerClient.Log.LogInformation(this.GetType(), "client left with unreleased license objects." +
                            client.ToString());

                        foreach (string swid in mClientsAndLicences[client].Keys)
                        {                            
                            // -1 is unlimited users licenses
                            // so we ignore this... (not adding them back to the poll)
                            if (mLicenses.ContainsKey(swid) && mLicenses[swid] != -1)
                            {
                                int count = mClientsAndLicences[client][swid];
                                // Entries left at 0 by the reconciliation give nothing back.
                                if (count > 0)
                                {
                                    mLicenses[swid] += count;

                                    Logger.LoggerClient.Log.LogInformation(this.GetType(),
                                        "client left with unreleased license objects." +
                                        client.ToString() +
                                        "\tSWID=" + swid + "count=" + count.ToString());
                                }  
                            }
                        }

                       // The client's whole record goes after its seats are returned, so a
                       // reconnecting client starts with no holdings.
                       mClientsAndLicences.Remove(client);
                    }
                }
            }
        }

        /// <summary>
        /// This method is triggered whenever data is received to this
        /// extension. Requests can come only from clients which are
        /// part of the basic extension mechanism. If the data was sent
        /// the this extension, the basic extension will route the requests
        /// and data to this method.
        /// </summary>
        /// <param name="client">The client the sent the data.</param>
        /// <param name="data">
        /// Data is encoded in our private representation. The array holds pairs
        /// of data: { [msgID] [msgData] }
        /// </param>
        private void ReceiveData(IClient client, byte[] data)
        {
            // Packet layout: property 0 holds the Command, 1 the SWID, 5 optional caller data that
            // is echoed back unchanged.
            RawPacket.RawPacket packet = new RawPacket.RawPacket(data);

            RawPacket.Property prop;
            
            prop = packet.GetType((int)PacketVar.Command); // Get the Command type.
            // A packet without a command is ignored without any reply.
            if (prop == null) { return; } // Something is wrong...
           
            // Now check what the command does.
            // First cast the packet into the command enum
            Command command = (Command)prop.ValueInt;
            String swid;

            object tag = null;

            prop = packet.GetType((int)PacketVar.Tag); // Get the user data embeded in the packet, it is returned to the client as is.
            if (prop != null)
            {
                tag = prop.Data;
            }

            switch (command)
            {
                /*
                 * The client wants to receive the list of supported SWIDs
                 * by the server.
                 */

                case Command.ListSWIDs:
                    SendSWIDs(client, tag);
                    break;
                

                /*
                 * The client can ask us how many licenses are remaining in
                 * the system by using a SWID.
                 */
                case Command.QueryLicenseCount:
                    
                    // Get the SWID (e.g. it tells the license management which licenses
                    // the client wants to know the status of.
                    prop = packet.GetType((int)PacketVar.SWID);
                    // Requests without a SWID are dropped without a reply, here and for Aquire and
                    // Release.
                    if (prop == null) { break; }
                    
                    swid = prop.ValueString;
                    /*
                    * The Client sends this request and we need to answer him the regarding
                    * SWID he's asking about.
                    */
                    SendLicenseCount(client, swid, tag);
                    break;

                /*
                 * The client want to aquire a license for the given
                 * SWID
                 */

                case Command.Aquire:
                    
                    // Get the SWID (e.g. it tells the license management which licenses
                    // the client wants to aquire.
                    prop = packet.GetType((int)PacketVar.SWID);
                    if (prop == null) { break; }
                    swid = prop.ValueString;

                    AquireClient(client, swid, tag);
                    break;

                /*
                 * The client no longer needs the license and wants to release
                 * (implicitly) the license so other licenses may aquire it.
                 */
                case Command.Release:
                    prop = packet.GetType((int)PacketVar.SWID);
                    if (prop == null) { break; }
                    swid = prop.ValueString;

                    // A single Release command always returns one seat.
                    ReleaseClient(client, swid, 1, tag);
                    break;
                    
                /*
                 * For the client shutdown we release all the licenses it
                 * holds in our server
                 */ 
                case Command.ReleaseAll:

                    // ReleaseAll sends no caller data back, and clients holding nothing get no
                    // reply.
                    ReleaseAllClient(client);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Adds count to the client's seats for swid. With removeConnectionWhenZero true, missing
        /// entries are created and an entry at 0 or below is removed; with false, missing entries
        /// are left alone and the count is clamped at 0.
        /// </summary>
        private void AlterLicenseCount(IClient client, string swid, int count, bool removeConnectionWhenZero)
        {
            lock (mClientsAndLicences)
            {
                // Before altering the license count, we need to create a connection with
                // client object that has requested this alteration.
                // If this Client object does not exist in the mClientAndLicences, we create
                // one.
                if (!mClientsAndLicences.ContainsKey(client))
                {
                    if (removeConnectionWhenZero)
                    {
                        mClientsAndLicences.Add(client, new Dictionary<string, int>());
                    }
                    else
                    {
                        return;
                    }
                }

                // Now check if there's a connection between this client object and
                // the SWID it was requested for to aquire/release.
                if (!mClientsAndLicences[client].ContainsKey(swid))
                {
                    if (removeConnectionWhenZero)
                    {
                        mClientsAndLicences[client].Add(swid, 0);
                    }
                    else
                    {
                        return;
                    }
                }
                
                // Now that we have 100% that we've created a connection
                // if one didn't exist, we can add the license by the parameter
                // in this method passed by the user (count)
                mClientsAndLicences[client][swid] += count;

                Logger.LoggerClient.Log.LogInformation(this.GetType(),
                    "AlterLicenseCount():\tClient=" + client +
                    "\tSWID=" + swid + "\tcount= (" + count.ToString() +
                    ")\ttotal=" + mClientsAndLicences[client][swid]);

                // If the count lowered to a number that is less or equal to 0
                // we don't actually need this Client -> Licenses connection anymore
                // so we also remove it (if the flag removeConnectionWhenZero is set to true),
                // if false, the count is set to 0 instead.
                if (mClientsAndLicences[client][swid] <= 0)
                {

                    if (removeConnectionWhenZero)
                    {
                        mClientsAndLicences[client].Remove(swid);
                    }
                    else
                    {
                        mClientsAndLicences[client][swid] = 0;
                    }

                }
            }
        }

        // This method overloads the one above, but defaults
        // to removeConnectionWhenZero = true.
        private void AlterLicenseCount(IClient client, string swid, int count)
        {
            AlterLicenseCount(client, swid, count, true);
        }

        // Sends the client the used and allowed license count of the
        // given SWID.
        private void SendLicenseCount(IClient client, string swid, object tag)
        {
            // Go over ALL the mLicenses entries...
            // prepear an int
            int allowedUsers = 0;
            int usedLicenses = 0;

            string response = string.Empty;
            
            lock (mLicenses)
            {
                // Iterata over all the licenses in the mLicenses, if there' a match
                // to client's SWID then we sum the licneses. This procedure must
                // be O(n) and this is fine.
                foreach (string licenseKey in mLicenses.Keys)
                {
                    // Check if the SWID we wish to check is the one we found in the
                    // list.
                    if (licenseKey.Equals(swid))
                    {
                        if (!mSWIDToLicenseObject[licenseKey].IsUserLimited)
                        {
                            allowedUsers = -1;
                            usedLicenses = -1;
                            break;
                        }
                        
                        allowedUsers += mSWIDToLicenseObject[licenseKey].AllowedUsers;
                        usedLicenses += mLicenses[licenseKey];
                    }
                }
                response = swid + Constants.SwidLicenseCountSeparator + usedLicenses + Constants.SwidLicenseAvailCountSeparator + allowedUsers;
            }

            RawPacket.RawPacket packet = new RawPacket.RawPacket();
            packet.Add(new RawPacket.Property((int)PacketVar.Command, (int)Command.QueryLicenseCount));
            packet.Add(new RawPacket.Property((int)PacketVar.SWIDs, response));

            if (tag != null)
            {
                // Byte arrays are sent as they are; any other object is serialised first.
                byte[] data = tag as byte[] ?? BinarySerialization.Serialize(tag);

                packet.Add(new RawPacket.Property((int)PacketVar.Tag, data, 0, data.Length));
            }

            // Send the result back to the client...
            mInterface.SendData(client.UniqueId, packet.Data, (int)packet.DataLen);
        }

        private void AquireClient(IClient client, string swid, object tag)
        {
            // Like RefCount we check if there's such a license, if yes, we lower
            // it's value by one, else we do not go it on, and build a AquireReult
            // object that specifices that we don't have an available license 
            // at this time...
            lock (mLicenses)
            {
                // Check for existance
                if (!IsOurSWID(swid))
                {
                    Logger.LoggerClient.Log.LogInformation(this.GetType(), "AQUIRE:\t" + client.ToString() + "\tSWID=" + swid + "NOT FOUND");
                    SendResult(client, swid, null, Command.Aquire, Result.NoSuchLicense, tag);
                    return;
                }
       
                if (mLicenses.ContainsKey(swid))
                {
                    // Only positive counts are decremented, so the free count never goes below 0
                    // here.
                    if (mLicenses[swid] > 0)
                    {
                        mLicenses[swid]--;
                        
                        AlterLicenseCount(client, swid, 1);
                        Logger.LoggerClient.Log.LogInformation(this.GetType(), "AQUIRE:\t" + client.ToString() + ":SWID=" + swid + " succ. aquired rem:" + mLicenses[swid]);
                        SendResult(client, swid, mSWIDToLicenseObject[swid], 
                                    Command.Aquire, Result.Success, tag);
                    }
                    else if (mLicenses[swid] == -1) // Unlimited licenses for that
                    {                                     // software
                        
                        AlterLicenseCount(client, swid, 1);
                        Logger.LoggerClient.Log.LogInformation(this.GetType(), "AQUIRE:\t" + client.ToString() + ":SWID=" + swid + " Aquired UNLIMITED");
                        SendResult(client, swid, mSWIDToLicenseObject[swid],
                                    Command.Aquire, Result.Success, tag);
                    }
                    else
                    {
                        Logger.LoggerClient.Log.LogInformation(this.GetType(), "AQUIRE:\t" + client.ToString() + ":SWID=" + swid + " records(0)");
                        SendResult(client, swid, null, Command.Aquire, Result.OutOfLicenses, tag);
                    }
                }
                else
                {
                    // A supported product that has no license in the current pool.
                    Logger.LoggerClient.Log.LogInformation(this.GetType(), "AQUIRE:\t" + client.ToString() + ":SWID=" + swid + " does not exist");
                    SendResult(client, swid, null, Command.Aquire, Result.NoSuchLicense, tag);
                }
            }
        }       
        
        /// <summary>
        /// This method is invoked when the client wishes to release all the licenses it
        /// has (due to the ReleaseAll command).
        /// </summary>
        /// <param name="client">The client that is asking the release.</param>
        private void ReleaseAllClient(IClient client)
        {
            lock (mLicenses)
            {
                // Build a list that holds all the SWID and count pairs
                // the client has aquired
                List<KeyValuePair<string, int>> swidLicsPairs = new List<KeyValuePair<string, int>>();
                if (mClientsAndLicences.ContainsKey(client))
                {
                    foreach (KeyValuePair<string, int> pair in mClientsAndLicences[client])
                    {
                        swidLicsPairs.Add(pair);
                    }
                }

                // Release the licenses
                foreach (KeyValuePair<string, int> pair in swidLicsPairs)
                {
                    //  client, swid, count, tag
                    ReleaseClient(client, pair.Key, pair.Value, null);
                }
           }
            
        } 

        /// <summary>
        /// This method is invoked by the client when it tries to release a given license. 
        /// The license will be returned back to the license pool and will be able to be
        /// aquired by some other client.
        /// </summary>
        /// <param name="client">The client that wishes to release the license.</param>
        /// <param name="swid">The SWID whose license is to be released.</param>
        /// <param name="count">The number of licenses to release.</param>
        /// <param name="tag">User application specific data to be returned back.</param>
        private void ReleaseClient(IClient client, string swid, int count, object tag)
        {
            lock (mLicenses)
            {
                if (mLicenses.ContainsKey(swid))
                {
                    /* The client isn't allowed to release more licenses that he's allowed to aquire.
                     * Check if the current count of received release commands is still less
                     * or equal that N. N represents the number of licenses a given client has aquired.
                     */
                    if (mClientsAndLicences.ContainsKey(client) && mClientsAndLicences[client].ContainsKey(swid))
                    {
                       
                        // Each release is checked against what this client holds, so a client
                        // cannot put back more seats than it took.
                        int numberOfAquiredLicensesPerClient = mClientsAndLicences[client][swid];
                        
                        if (numberOfAquiredLicensesPerClient > 0)
                        {
                            // Example: a client holding 2 that asks to release 5 gives back 2 and
                            // gets 2 Success replies.
                            int releaseActualLicenseCount = Math.Min(numberOfAquiredLicensesPerClient, count);
                            
                            // The unlimited marker -1 must stay as it is.
                            if (mLicenses[swid] != -1)
                                mLicenses[swid] += releaseActualLicenseCount;

                            // Remove relieved licenses from  mClientsAndLicences
                            AlterLicenseCount(client, swid, -releaseActualLicenseCount);
                            
                            Logger.LoggerClient.Log.LogInformation(this.GetType(),
                                "Releasing " + releaseActualLicenseCount + " licenses from " +
                                client.ToString() +
                                "\tSWID=" + swid +
                                "\troot count=" + mLicenses[swid]);

                            // Send the client a "Success" result for each license 
                            // it has released.
                            for(int i=0; i < releaseActualLicenseCount; i++)
                            {
                                SendResult(client, swid, 
                                            mSWIDToLicenseObject[swid], Command.Release, Result.Success, tag);
                            }
                            
                        }
                        else
                        {
                            // Reached when the entry is at 0, which the reconciliation leaves
                            // behind.
                            Logger.LoggerClient.Log.LogInformation(this.GetType(),
                                "RELEASE:\t" + client.ToString() +
                                ":SWID=" + swid + StringLookup.Get(303986044));
                            // The user has gone wrong
                            SendResult(client, swid, null, Command.Release, Result.Fail, tag);
                        }
                    }
                    else
                    {
                        Logger.LoggerClient.Log.LogInformation(this.GetType(),
                            "RELEASE:\t" + client.ToString() +
                            ":SWID=" + swid + " not found in Clients and Licenses. ERROR");
                        SendResult(client, swid, null, Command.Release, Result.Fail, tag);
                    }
                }
                else
                {
                    Logger.LoggerClient.Log.LogInformation(this.GetType(),
                            "RELEASE:\t" + client.ToString() +
                            ":SWID=" + swid + " not found in StandardSWIDs. ERROR");
                    SendResult(client, swid, null, Command.Release, Result.NoSuchLicense, tag);
                }
            } 
        } 

        /// <summary>
        /// Exact, case-sensitive match; a null swid throws here.
        /// </summary>
        private bool IsOurSWID(string swid)
        {
            foreach (string str in mSWIDsArray)
            {
                if (swid.Equals(str))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists every pooled SWID as "swid=remaining/allowed" plus '|', with a trial
        /// marker holding the expiry date after the SWID for trial licenses.
        /// </summary>
        private void SendSWIDs(IClient client, object tag)
        {            
            // build results array of all known licenses
            string response = string.Empty;
            
            lock (mLicenses)
            {
                int allowedUsers;
                int usedLicenses;

                foreach(string swid in mLicenses.Keys)
                {
                    // Every mLicenses key was stored in mSWIDToLicenseObject when the pool was
                    // built, so this lookup finds it.
                    if (IsOurSWID(mSWIDToLicenseObject[swid].ProductId))
                    {
                        allowedUsers = mSWIDToLicenseObject[swid].AllowedUsers;
                        usedLicenses = mLicenses[swid];
                        if (mSWIDToLicenseObject[swid].IsUserLimited == false)
                        {
                            allowedUsers = -1;
                            usedLicenses = -1;
                        }
                        response += swid;
                        if (mSWIDToLicenseObject[swid].IsTrial)
                        {
                            response += StringLookup.Get(303988209).Replace(StringLookup.Get(303985935), mSWIDToLicenseObject[swid].ExpirationDate.ToString());
                        }
                        response += Constants.SwidLicenseCountSeparator + usedLicenses.ToString() + 
                            Constants.SwidLicenseAvailCountSeparator + allowedUsers.ToString() + Constants.SwidStringSeparator;
                    }
                }
                
                // Any '|' at either end of the list is removed.
                response = response.Trim(new char[] { Constants.SwidStringSeparator });
            }
            
            RawPacket.RawPacket p = new RawPacket.RawPacket();
            // The reply carries the text in property 2 instead of the SWID property that
            // SendResult uses.
            p.Add(new RawPacket.Property((int)PacketVar.Command, (int)Command.ListSWIDs));
            p.Add(new RawPacket.Property((int)PacketVar.SWIDs, response));
            
            if (tag != null)
            {
                byte[] data = tag as byte[] ?? BinarySerialization.Serialize(tag);

                p.Add(new RawPacket.Property((int)PacketVar.Tag, data, 0, data.Length));
            }
            // Send the result back to the client...
            mInterface.SendData(client.UniqueId, p.Data, (int)p.DataLen);
        }

        /// <summary>
        /// This method builds a response structure to send to the
        /// user application as a reply to his actions.
        /// 
        /// The structure is build of pairs of information/data.
        /// </summary>
        /// <param name="client">The client that needs an answer.</param>
        /// <param name="swid">The SWID of license that was requested.</param>
        /// <param name="license">The License object that the client will part (successfull).</param>
        /// <param name="command">The command that originaly launched this reply.</param>
        /// <param name="result">If command was successfull...</param>
        /// <param name="tag">The user object originaly sent with the command.</param>
        private void SendResult(IClient client, string swid, License license,
            Command command, Result result, object tag)
        {
            RawPacket.RawPacket packet = new RawPacket.RawPacket();

            packet.Add(new RawPacket.Property((int)PacketVar.Command, (int)command));
            packet.Add(new RawPacket.Property((int)PacketVar.SWID, swid));
            packet.Add(new RawPacket.Property((int)PacketVar.Result, (int)result));

            // Add the License object if required.
            if (license != null)
            {
                // The License object goes to the client only on success; failures pass null and
                // omit property 4.
                byte[] data = BinarySerialization.Serialize(license);

                packet.Add(new RawPacket.Property((int)PacketVar.License, data, 0, data.Length));
            }

            if (tag != null)
            {
                byte[] data = tag as byte[] ?? BinarySerialization.Serialize(tag);
                packet.Add(new RawPacket.Property((int)PacketVar.Tag, data, 0, data.Length));
            }

            mInterface.SendData(client.UniqueId, packet.Data, (int)packet.DataLen);
        }
        
        /// <summary>
        /// This method will add the trial licenses to the License pool 
        /// </summary>
        /// <param name="licenses">Recives licenese pool</param>
        private void AddTrialLicenses(Dictionary<string, int> licenses)
        {
            // The trial SWIDs are built from the running program's major version, so they change
            // when the major version changes.
            int majorVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Major;
            string[] swids = new string[] { StringLookup.Get(303985919) + majorVersion.ToString(StringLookup.Get(303985889)),
                                             StringLookup.Get(303985896) + majorVersion.ToString(StringLookup.Get(303985889)), 
                                             StringLookup.Get(303985874) + majorVersion.ToString(StringLookup.Get(303985889))};
            for (int i = 0; i < swids.Length; ++i)
            {
                License license = BuildTrialLicense(swids[i]);
                if (license != null)
                {
                    // Add throws if a SWID is already in the pool; trials are added only when no
                    // valid license exists.
                    licenses.Add(swids[i], license.AllowedUsers);
                    mSWIDToLicenseObject.Add(swids[i], license);
                }
            }
        }

        /// <summary>
        /// This method builds a trial license for the given SWID, or returns null
        /// if there's no valid trial period.
        /// </summary>
        /// <param name="swid">The SWID of the trial license.</param>
        private License BuildTrialLicense(string swid)
        {
            DateTime expireDate;
            int allowedUsers;
            // Without a readable trial start there is no trial.
            if (!GetLicenseDetails(out allowedUsers, out expireDate))
            {
                return null;
            }
            
            // Valid only while today is on or before the expiry and the expiry is at most 16 days
            // away; with a 15-day trial that rejects start dates more than a day in the future.
            if (DateTime.Now.AddDays(16) < expireDate ||
                        expireDate < DateTime.Now)
            {
                return null;
            }
            return new License()
            {
                IsTrial = true,
                AllowedUsers = allowedUsers,
                ExpirationDate = expireDate,
                IsTimeLimited = true,
                IsUserLimited = true,
                LicenseName = StringLookup.Get(303985860),
                LicenseUser = StringLookup.Get(303985835),
                ProductCode = StringLookup.Get(303985797),
                ProductId = swid
            };
        }
        

        /// <summary>
        /// This method will recive the license pool, before the server sends the license pool to the client.
        /// This method will add a Silver license to it.
        /// </summary>
        /// <param name="licenses">License pool that recives the silver license</param>
        private void AddSilverLicense(Dictionary<string, int> licenses)
        {
            // Uses the same version-based SWID as the first trial SWID.
            int majorVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Major;
            License license = new License();

            license.IsTrial = false;
            // Fixed at 5 seats, not time limited.
            license.AllowedUsers = 5;
            license.IsTimeLimited = false;
            license.IsUserLimited = true;
            license.LicenseName = StringLookup.Get(303985801);
            license.LicenseUser = StringLookup.Get(303985749);
            license.ProductCode = StringLookup.Get(303985736);
            license.ProductId = StringLookup.Get(303985919) + majorVersion.ToString(StringLookup.Get(303985889));

            licenses.Add(license.ProductId, license.AllowedUsers);
            mSWIDToLicenseObject.Add(license.ProductId, license);
        }
        
        /// <summary>
        /// True when any stored license is usable: not past its expiry if time limited, and at
        /// least 1 user if user limited. An empty map gives false.
        /// </summary>
        private bool ValidateServerWorksWithValidLicenses()
        {
            
            foreach (KeyValuePair<string, License> pair in mSWIDToLicenseObject)
            {
                if (pair.Value.IsTimeLimited && pair.Value.ExpirationDate < DateTime.Now)
                {
                    continue;
                }
                if (pair.Value.IsUserLimited && pair.Value.AllowedUsers < 1)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        // if true, we've successfully got the trial start date. otherwise its false (criticasl failure)
        private bool GetLicenseDetails(out int allowedUsers, out DateTime ExpirationDate)
        {

            try
            {
                // The stored start date is parsed in the invariant culture, so the registry text
                // does not depend on machine locale.
                DateTime firstDate = DateTime.Parse(CryptoTools.Crypto.DecryptTrialLicenseFromRegistry(), System.Globalization.CultureInfo.InvariantCulture);
                // Example: a start date on the 1st gives an expiry on the 16th, with 30 seats.
                ExpirationDate = firstDate.AddDays(15);
                allowedUsers = 30;
                return true;
            }
            catch (Exception e)
            {
                Logger.LoggerClient.Log.LogError(this.GetType(), StringLookup.Get(303985721) + e.ToString());
                // The out values must be set even on failure; callers check only the return value.
                ExpirationDate = new DateTime();
                allowedUsers = 0;
            }
            return false;
        } 

        /// <summary>
        /// Returns the internal array itself, so changes made by a caller change what IsOurSWID
        /// accepts.
        /// </summary>
        public string[] GetSWIDs()
        {
            return mSWIDsArray;
        }

    }
}
