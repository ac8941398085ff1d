/*
 * Fetches the server's contact list in the background for the sync panel. DoWork receives the
 * local contacts grouped by name and downloads the server list using the hashed account and
 * password. It decodes the list from Base64, decompresses it, reads it as UTF-8 XML and groups it
 * by name into m_server. A failure sets m_failed and returns before the lists are compared.
 * Otherwise names found on both sides, ignoring case, are removed from both dictionaries.
 * RunWorkerCompleted closes the wait box, which lets ControlLoad continue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using ECommunicator.PluginSDK;

namespace ECommunicator.Plugins {
    partial class SynchronizePlugin {
        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            m_localRemove = new List<List<Contact>>();
            Dictionary<string, List<Contact>> pDict = (Dictionary<string, List<Contact>>)e.Argument;
            // The caller's dictionary itself, not a copy, so the removals below change it.
            m_local = pDict;
            Dictionary<string, List<Contact>> pServer = new Dictionary<string, List<Contact>>();
            m_server = pServer;

            try {
                string a = SToolkit.Crypt.HashMD5(Host.Storage.GetString("ec.account").ToLower());
                string p = SToolkit.Crypt.HashMD5(Host.Storage.GetString("ec.password").ToLower());
                XmlSerializer xmlSer = new XmlSerializer(typeof(List<Contact>));
                string res = SToolkit.Web.FetchPage(
                    Tools.GetString("{0}/synch/get.php?a={1}&p={2}", (string)Tools.UserAppDataRegistry.GetValue("synch.server", "http://messenger.example"), SToolkit.Text.UrlEncode(a), SToolkit.Text.UrlEncode(p)),
                    5000);
                // An empty response is not an error: the server side stays empty and every local
                // name shows as local-only.
                if (!string.IsNullOrEmpty(res)) {
                    byte[] compressed = Convert.FromBase64String(res);
                    byte[] decompressed = SToolkit.Text.Decompress(compressed);
                    res = Encoding.UTF8.GetString(decompressed);
                    using (StringReader sr = new StringReader(res)) {
                        List<Contact> lcon = (List<Contact>)xmlSer.Deserialize(sr);
                        foreach (Contact con in lcon) {
                            if (!pServer.ContainsKey(con.Name)) {
                                pServer.Add(con.Name, new List<Contact>());
                            }
                            pServer[con.Name].Add(con);
                        }
                    }
                }
            }
            catch {
                m_failed = true;
                return;
            }

            List<string> remove = new List<string>();
            List<string> remove2 = new List<string>();

            // Example: local "Bob" and server "bob" match, and both are removed. Keys are
            // collected first because removing from a dictionary while enumerating its keys
            // throws.
            foreach (string k in pDict.Keys) {
                foreach (string k2 in pServer.Keys) {
                    if (string.Equals(k, k2, StringComparison.InvariantCultureIgnoreCase)) {
                        remove.Add(k);
                        remove2.Add(k2);
                    }
                }
            }

            remove.ForEach((s) => {
                pDict.Remove(s);
            });

            remove2.ForEach((s) => {
                pServer.Remove(s);
            });
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            try {
                // Any exception from closing the wait box is ignored.
                m_wait.ForceClose();
            }
            catch { }
        }
    }
}
