/*
 * Turns license requests into RawPacket property lists sent through an ExtensionInterface, and
 * turns packets arriving on that interface's DataReceived event back into typed events. Each
 * request method builds a packet whose Action property holds a ServerClientCommon.Command. It adds
 * a SWID where the command needs one and an optional serialized tag, then sends the packet.
 * Client_DataArrived reads the Action of an incoming packet, deserializes any Tag, and dispatches
 * by command to LicenseSWIDs, LicenseSWIDCount or LicenseResult. Replies with an unhandled command
 * or a missing required property raise nothing.
 */
using System;
using System.Collections.Generic;

using Roundabout;
using RawPacket;

namespace Pridelio.Licensing
{
    public class ClientExtension
    {
        #region Members
        /// <summary>
        /// The transport used in both directions; it is set once in the constructor and used by
        /// every send method.
        /// </summary>
        ExtensionInterface _externalInterface;
        #endregion Members

        #region Methods
        /// <summary>
        /// Subscribes to DataReceived at once, so replies are handled from construction on.
        /// </summary>
        public ClientExtension(ExtensionInterface i)
        {
            this._externalInterface = i;
            this._externalInterface.DataReceived += new ClientEvents.DataReceivedCallback(this.Client_DataArrived);
        }
        #endregion Methods

        #region Events
        /// <summary>
        /// Raised for Aquire and Release replies; license is null for Release and for an Aquire
        /// reply without a License property.
        /// </summary>
        public event LicenseResultHandler LicenseResult;
        /// <summary>
        /// Raised with the entries parsed from a ListSWIDs reply.
        /// </summary>
        public event LicenseSWIDsHandler LicenseSWIDs;
        /// <summary>
        /// Raised with the single entry parsed from a QueryLicenseCount reply.
        /// </summary>
        public event LicenseSWIDCountHandler LicenseSWIDCount;
        #endregion Events

        #region Event Handlers
        /// <summary>
        /// Fires at most one event per packet, and only when that event has subscribers; otherwise
        /// the parsed reply is dropped.
        /// </summary>
        private void Client_DataArrived(IClient client, byte[] data)
        {
            RawPacket.Property p;
            RawPacket.RawPacket pkt = new RawPacket.RawPacket(data);
            string SWID;
            string[] tokens;
            SwidResult sr;
            object tag = null;
            License lic = null;
            ServerClientCommon.Result reply;
            int parseIndex;
            string[] values;
            string[] items;

            // A packet without an Action property is ignored before its tag is touched.
            p = pkt.GetType((int)RawPacket.PktDefines.PktDefGenericType_Action);
            if (p == null)
                return;

            ServerClientCommon.Command cmd = (ServerClientCommon.Command)p.ValueInt;

            // The Tag property is optional. When present it is deserialized with the same
            // BinarySerialization the request methods use for their tag argument, and it is passed
            // unchanged to whichever event fires; otherwise tag stays null.
            p = pkt.GetType((int)RawPacket.PktDefines.PktDefGenericType_Tag);
            if (p != null)
                tag = ServerClientCommon.BinarySerialization.Deserialize(p.Data);

            switch (cmd)
            {
                case ServerClientCommon.Command.ListSWIDs:
                    p = pkt.GetType((int)RawPacket.PktDefines.PktDefGenericType_SWIDList);
                    if (p == null)
                        return;
                    List<SwidResult> list = new List<SwidResult>();
                    // Each entry is expected as SWID, SwidLicenseCountSeparator, available count,
                    // SwidLicenseAvailCountSeparator, total count, and may contain an expiry
                    // section.
                    foreach (String s in p.ValueString.Split(new char[] { ServerClientCommon.Constants.SwidStringSeparator }))
                    {
                        SWID = s;
                        sr = new SwidResult();
                        //if we have an info about expire date
                        if (SWID.Contains(@"ED"))
                        {
                            // The expiry text runs from just after the first "ED" to the next
                            // backtick, and the whole section, markers included, is cut out before
                            // splitting. Example: "ABEDxyz`CD" gives parseIndex 4, endIndx 7,
                            // ExpireDate "xyz" and SWID "ABCD".
                            parseIndex = SWID.IndexOf(@"ED") + 2;
                            int endIndx = SWID.IndexOf('`', parseIndex);
                            sr.ExpireDate = SWID.Substring(parseIndex, endIndx - parseIndex);
                            // Only entries with an expiry section are flagged as trial; the others
                            // keep SwidResult's default.
                            sr.IsTrial = true;
                            SWID = SWID.Substring(0, parseIndex - 2) + SWID.Substring(endIndx + 1, SWID.Length - endIndx - 1);
                        }

                        tokens = SWID.Split(new char[] { ServerClientCommon.Constants.SwidLicenseCountSeparator });
                        // Entries that do not split into exactly two parts at either separator are
                        // skipped silently, so the list can be shorter than the entry count, or
                        // empty.
                        if (tokens.Length == 2)
                        {
                            sr.SWID = tokens[0];
                            tokens = tokens[1].Split(new char[] { ServerClientCommon.Constants.SwidLicenseAvailCountSeparator });
                            if (tokens.Length == 2)
                            {
                                // These parses sit outside any try block here, so a non-numeric
                                // count ends the handler with a FormatException and no event.
                                sr.AvailableLicenseCount = int.Parse(tokens[0]);
                                sr.TotalLicenseCount = int.Parse(tokens[1]);

                                list.Add(sr);
                            }
                        }
                    }
                    // The list is raised even when empty, as long as the SWIDList property exists.
                    if (LicenseSWIDs != null)
                        LicenseSWIDs(list, tag);
                    break;
                case ServerClientCommon.Command.QueryLicenseCount:
                    string newSWID = string.Empty;
                    int newTotalLicenseCount = -1;
                    int newAvailableLicenseCount = -1;

                    // The count reply reuses the SWIDList property type. It carries one entry in
                    // the same SWID/available/total shape as ListSWIDs, with no expiry handling.
                    p = pkt.GetType((int)RawPacket.PktDefines.PktDefGenericType_SWIDList);
                    if (p == null)
                        return;
                    values = p.ValueString.Split(new char[] { ServerClientCommon.Constants.SwidLicenseCountSeparator });
                    if (values.Length != 2)
                        return;
                    newSWID = values[0];
                    items = values[1].Split(new char[] { ServerClientCommon.Constants.SwidLicenseAvailCountSeparator });
                    if (items.Length != 2)
                        return;
                    // A malformed count ends the handler without raising LicenseSWIDCount, so
                    // subscribers never see the -1 defaults.
                    try
                    {
                        newAvailableLicenseCount = int.Parse(items[0]);
                        newTotalLicenseCount = int.Parse(items[1]);
                    }
                    catch
                    {
                        return;
                    }
                    sr = new SwidResult();
                    sr.SWID = newSWID;
                    sr.TotalLicenseCount = newTotalLicenseCount;
                    sr.AvailableLicenseCount = newAvailableLicenseCount;

                    if (LicenseSWIDCount != null)
                        LicenseSWIDCount(sr, tag);
                    break;
                case ServerClientCommon.Command.Aquire:
                    // SWID and Result are both required; if either is missing, the reply is
                    // dropped.
                    p = pkt.GetType((int)RawPacket.PktDefines.PktDefGenericType_SWID);
                    if (p == null)
                        return;
                    SWID = p.ValueString;

                    p = pkt.GetType((int)RawPacket.PktDefines.PktDefGenericType_Result);
                    if (p == null)
                        return;
                    // The integer is cast directly, so a value outside the enum still reaches
                    // subscribers.
                    reply = (ServerClientCommon.Result)p.ValueInt;

                    // The License property is optional; when it is absent, lic stays null.
                    p = pkt.GetType((int)RawPacket.PktDefines.PktDefGenericType_License);
                    if (p != null)
                        lic = (License)ServerClientCommon.BinarySerialization.Deserialize(p.Data);

                    if (LicenseResult != null)
                        LicenseResult(cmd, SWID, lic, reply, tag);
                    break;
                case ServerClientCommon.Command.Release:
                    p = pkt.GetType((int)RawPacket.PktDefines.PktDefGenericType_SWID);
                    if (p == null)
                        return;
                    SWID = p.ValueString;

                    p = pkt.GetType((int)RawPacket.PktDefines.PktDefGenericType_Result);
                    if (p == null)
                        return;
                    reply = (ServerClientCommon.Result)p.ValueInt;

                    // Release replies never pass a license to subscribers.
                    if (LicenseResult != null)
                        LicenseResult(cmd, SWID, null, reply, tag);
                    break;
                // ReleaseAll and any other command end here and raise nothing.
                default:
                    break;
            }
        }
        #endregion Event Handlers

        #region Public Functions
        /// <summary>
        /// The answer does not come back as a return value; it arrives later through
        /// LicenseSWIDCount.
        /// </summary>
        public void QueryLicenseCount(object tag, string SWID)
        {
            RawPacket.RawPacket pkt = new RawPacket.RawPacket();
            pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_Action, (int)ServerClientCommon.Command.QueryLicenseCount));
            pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_SWID, SWID));
            // The tag is added only when non-null; a reply without a Tag property reaches
            // subscribers with a null tag.
            if (tag != null)
            {
                byte[] buff = ServerClientCommon.BinarySerialization.Serialize(tag);
                pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_Tag, buff, 0, buff.Length));
            }

            // DataLen is narrowed to int and passed with Data as the length to send.
            this._externalInterface.SendDataToServer(pkt.Data, (int)pkt.DataLen);
        }

        /// <summary>
        /// Carries no SWID property; the answer arrives through LicenseSWIDs.
        /// </summary>
        public void QueryAvailableSWIDs(object tag)
        {
            RawPacket.RawPacket pkt = new RawPacket.RawPacket();
            pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_Action, (int)ServerClientCommon.Command.ListSWIDs));
            if (tag != null)
            {
                byte[] buff = ServerClientCommon.BinarySerialization.Serialize(tag);
                pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_Tag, buff, 0, buff.Length));
            }

            this._externalInterface.SendDataToServer(pkt.Data, (int)pkt.DataLen);
        }

        /// <summary>
        /// The answer arrives through LicenseResult with Command.Aquire and, if the reply includes
        /// one, a License.
        /// </summary>
        public void AquireLicense(string SWID, object tag)
        {
            RawPacket.RawPacket pkt = new RawPacket.RawPacket();
            pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_Action, (int)ServerClientCommon.Command.Aquire));
            pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_SWID, SWID));
            if (tag != null)
            {
                byte[] buff = ServerClientCommon.BinarySerialization.Serialize(tag);
                pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_Tag, buff, 0, buff.Length));
            }

            this._externalInterface.SendDataToServer(pkt.Data, (int)pkt.DataLen);
        }

        /// <summary>
        /// The answer arrives through LicenseResult with Command.Release and a null license.
        /// </summary>
        public void ReleaseLicense(string SWID, object tag)
        {
            RawPacket.RawPacket pkt = new RawPacket.RawPacket();
            pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_Action, (int)ServerClientCommon.Command.Release));
            pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_SWID, SWID));
            if (tag != null)
            {
                byte[] buff = ServerClientCommon.BinarySerialization.Serialize(tag);
                pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_Tag, buff, 0, buff.Length));
            }

            this._externalInterface.SendDataToServer(pkt.Data, (int)pkt.DataLen);
        }

        /// <summary>
        /// Sends only the Action property, with no SWID or tag, and Client_DataArrived has no case
        /// for a ReleaseAll reply, so no event reports its outcome.
        /// </summary>
        public void ReleaseAllLicenses()
        {
            RawPacket.RawPacket pkt = new RawPacket.RawPacket();
            pkt.Add(new RawPacket.Property((int)RawPacket.PktDefines.PktDefGenericType_Action, (int)ServerClientCommon.Command.ReleaseAll));

            this._externalInterface.SendDataToServer(pkt.Data, (int)pkt.DataLen);
        }
        #endregion Public Functions

        #region Delegates and Handlers
        /// <summary>
        /// The command argument tells Aquire replies from Release replies, since both use this one
        /// event.
        /// </summary>
        public delegate void LicenseResultHandler(ServerClientCommon.Command command, string SWID, License license, ServerClientCommon.Result result, object tag);
        public delegate void LicenseSWIDCountHandler(SwidResult swidResult, object tag);
        public delegate void LicenseSWIDsHandler(List<SwidResult> SWIDs, object tag);
        #endregion Delegates and Handlers
    }
}
