/*
 * Reads and rewrites two parts of an Active Directory object over LDAP: the DACL inside its
 * ntsecuritydescriptor, and its otherWellKnownObjects values. Each public method opens a
 * connection to host:port, binds with the given credential, and passes the bound connection to an
 * internal overload that does the work. The DACL path reads the descriptor, lets a caller callback
 * inspect or change it, and writes it back only when the callback returns true. The
 * well-known-objects path reads the current values, decides which to delete and whether to add
 * one, and sends a single modify request only when something changed.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.AccessControl;
using log4net;
using System.Collections.Generic;
using System.Text;

namespace GalteMex.ActiveDirectory.Library {
    public class SDSP {
        private static ILog log = LogManager.GetLogger(typeof(SDSP));

        /// <summary>
        /// The callback returns true only if it changed the descriptor; that return value alone
        /// decides whether a replace request is sent.
        /// </summary>
        public delegate bool UpdateSDcallback(CommonSecurityDescriptor sd);

        public static void UpdateDACL(string host, int port, NetworkCredential cred, string dn, UpdateSDcallback sdCallback) {

            using (LdapConnection conn = new LdapConnection(String.Format("{0}:{1}", host, port))) {
                log.DebugFormat("binding to {0}:{1}", host, port);
                conn.Credential = cred;
                conn.Bind();
                conn.SessionOptions.ProtocolVersion = 3;

                UpdateDACL(conn, dn, sdCallback);
            }
        }

        /// <summary>
        /// Works on a connection that is already bound, so a caller holding one can reuse it
        /// without binding again.
        /// </summary>
        internal static void UpdateDACL(LdapConnection conn, string dn, UpdateSDcallback sdCallback) {
            // fetch current SD
            log.Debug("getting security descriptor for DN " + dn);
            // A base-scope search with a match-all filter returns just the entry at dn; Entries[0]
            // below assumes that entry exists.
            SearchRequest sr = new SearchRequest(dn, "(objectclass=*)", SearchScope.Base, "ntsecuritydescriptor");
            sr.Controls.Add(new ShowDeletedControl());
            // With the Dacl flag, the server returns only the DACL part of the descriptor rather
            // than owner, group and SACL as well.
            sr.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));

            SearchResponse resp = (SearchResponse)conn.SendRequest(sr);
            if (resp.ResultCode != ResultCode.Success) {
                throw new Exception("search for current sd failed:" + resp.ErrorMessage);
            }

            // The attribute value arrives as raw bytes and is parsed below as a container,
            // directory-object descriptor.
            byte[] origSD = (byte[])resp.Entries[0].Attributes["ntsecuritydescriptor"][0];
            // make a security descriptor object out of it.
            CommonSecurityDescriptor sd = new CommonSecurityDescriptor(true, true, origSD, 0);

            // let the caller look at it and potentially make changes.
            if (sdCallback(sd)) {
                // sd was modified. do replace.
                byte[] newSD = new byte[sd.BinaryLength];
                // The buffer is sized from BinaryLength, so GetBinaryForm fills it exactly.
                sd.GetBinaryForm(newSD, 0);
                ModifyRequest mr = new ModifyRequest(dn, DirectoryAttributeOperation.Replace, "ntsecuritydescriptor", newSD);
                mr.Controls.Add(new ShowDeletedControl());
                // The same Dacl flag on the modify makes the server replace only the DACL, leaving
                // the other stored parts untouched.
                mr.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));

                log.Debug("replacing security descriptor");
                ModifyResponse mrsp = (ModifyResponse)conn.SendRequest(mr);
                log.Debug("done");
                if (mrsp.ResultCode != ResultCode.Success) {
                    throw new ApplicationException("update of SD failed: " + mrsp.ErrorMessage);
                }
            }
        }

        public static void UpdateWKGUIDS(string host, int port, NetworkCredential cred,  string dn, Guid guidToAdd, Guid[] guidsToRemove, string targetDN) {
            using (LdapConnection conn = new LdapConnection(String.Format("{0}:{1}", host, port))) {
                log.DebugFormat("binding to {0}:{1}", host, port);
                conn.Credential = cred;
                conn.Bind();
                conn.SessionOptions.ProtocolVersion = 3;

                UpdateWKGUIDS(conn, dn, guidToAdd, guidsToRemove, targetDN);
            }
        }

        /// <summary>
        /// guidToAdd may be null, and then nothing is added and only guidsToRemove applies; the
        /// public overload always passes a value.
        /// </summary>
        internal static void UpdateWKGUIDS(LdapConnection conn, string dn, Guid? guidToAdd, Guid[] guidsToRemove, string targetDN) {
            log.Info("starting UpdateWKGUIDS for " + dn);
            // fetch current WKOs
            string guidToAddString = guidToAdd != null ? guidToAdd.Value.ToHexString() : null;
            bool needsAdding = guidToAdd != null;
            // targetDN is needed only when adding, because it becomes the DN part of the new
            // value.
            if (needsAdding && targetDN == null) { throw new ArgumentNullException("targetDN"); }

            SearchRequest sr = new SearchRequest(dn, "(objectclass=*)", SearchScope.Base, "wellKnownObjects", "otherWellKnownObjects");
            SearchResponse resp = (SearchResponse)conn.SendRequest(sr);
            if (resp.ResultCode != ResultCode.Success) {
                throw new Exception("search for otherWellKnownObjects failed:" + resp.ErrorMessage);
            }

            // Returns null when the object has no otherWellKnownObjects values; nothing is then
            // removed.
            DirectoryAttribute curOtherWKO = resp.Entries[0].Attributes["otherWellKnownObjects"];


            List<string> toRemove = new List<string>();
            if (curOtherWKO != null) {
                foreach (byte[] curWKO in curOtherWKO) {
                    // Values come back as bytes and are compared as UTF-8 text in the
                    // "B:32:<hex>:<dn>" form, where 32 is the hex-digit count of a 16-byte GUID.
                    string curWKOstring = Encoding.UTF8.GetString(curWKO);
                    log.Info("otherWellKnownObjects: " + curWKOstring);
                    // For example, adding G with target "CN=A" while "B:32:<G>:CN=B" exists takes
                    // the second branch: the old value is queued for removal and needsAdding stays
                    // true, so the new target replaces it. A value matching guidToAdd is never
                    // checked against guidsToRemove.
                    if (guidToAddString != null && 
                        curWKOstring == ("B:32:" + guidToAddString + ":" + targetDN)) {
                        // exactly there. No need to add it.
                        needsAdding = false;
                    } else if (guidToAddString != null && curWKOstring.StartsWith("B:32:" + guidToAddString)) {
                        // it's there but with a different target? Remove, and recreate with new target
                        toRemove.Add(curWKOstring);

                    } else if (guidsToRemove != null) {
                        foreach (Guid g in guidsToRemove) {
                            // Hex of the GUID's byte form without dashes, 32 uppercase characters;
                            // the StartsWith match is case-sensitive.
                            String gs = BitConverter.ToString(g.ToByteArray()).Replace("-","");
                            if (curWKOstring.StartsWith("B:32:" + gs)) {
                                toRemove.Add(curWKOstring);
                                break;  // we're done with this iteration of the outer loop.
                            }
                        }
                    }
                }
            }

            // Deletes and the add go into one modify request, so the server applies them together
            // as one LDAP modify.
            ModifyRequest mr = new ModifyRequest();
            mr.DistinguishedName = dn;

            // remove ones
            if (toRemove.Count > 0) {
                DirectoryAttributeModification dam = new DirectoryAttributeModification();
                dam.Name = "otherWellKnownObjects";
                // Delete with listed values removes only those values, not the whole attribute.
                dam.Operation = DirectoryAttributeOperation.Delete;
                foreach (String sToRemove in toRemove) {
                    dam.Add(sToRemove);
                    log.Info("otherWellKnownObjects [Remove] " + sToRemove);
                }
                mr.Modifications.Add(dam);
            }

            // add ours
            if (needsAdding) {
                DirectoryAttributeModification add = new DirectoryAttributeModification();
                add.Name = "otherWellKnownObjects";
                add.Operation = DirectoryAttributeOperation.Add;
                string toAdd = "B:32:" + guidToAddString + ":" + targetDN;
                add.Add(toAdd);
                mr.Modifications.Add(add);
                log.Info("otherWellKnownObjects [Add] " + toAdd);
            }

            // When no value needs removing or adding, no request is sent.
            if (mr.Modifications.Count > 0) {
                ModifyResponse mrsp = (ModifyResponse)conn.SendRequest(mr);
                if (mrsp.ResultCode != ResultCode.Success) {
                    throw new ApplicationException("update of SD failed: " + mrsp.ErrorMessage);
                } 

                log.Info("otherWellKnownObjects updated successfully");
            } else {
                log.Info("no modifications to otherWellKnownObjects is necessary");
            }
        }
     }
}
