/*
 * Keeps the display-ordered list of contact rows for a user list, using the instance's monitor as
 * its lock. Most edits change the list and then call SortContacts. SortContacts lifts out transfer
 * and fixed rows, and splits the rest into always-on-top, online, away and offline groups. It
 * sorts each group with MySort and rebuilds the list with transfer rows first. Selection helpers
 * count, delete, merge or group the selected rows, and report removed or added contacts to the
 * plugin host.
 */
using System;
using System.Threading;

using System.Collections.Generic;

using static Userlist.UserlistPluginControl;
using ECommunicator.PluginSDK;
using ECommunicator.Sort;

using drawing = System.Drawing;

namespace Userlist
{
	public sealed class ContactList
	{
		public int Count
		{
            get { Monitor.Enter(this); int count = m_list.Count; Monitor.Exit(this);return count; }
		}

        private ECommunicator.PluginSDK.PluginHost Host;

        /// <summary>
        /// Backing list in display order; after a sort pass, transfer and fixed rows sit at the
        /// front.
        /// </summary>
        List<MetaContact> m_list = new List<MetaContact>();

        public ContactList(ECommunicator.PluginSDK.PluginHost pHost)
        {
            this.Host = pHost;
        }

		public MetaContact this[int pIndex]
		{
			set
			{
                lock (this)
					m_list[pIndex] = value;
                // The sort runs after the lock is released, so the assigned row need not stay at
                // pIndex.
                SortContacts();
			}
			get
			{
                lock (this)
                    return m_list[pIndex];
			}
		}

		public void Add(MetaContact pWhat)
		{
            Monitor.Enter(this);
            // SortIndex records the arrival position: with three rows already present, the new row
            // gets 3.
            pWhat.SortIndex = m_list.Count;
			m_list.Add(pWhat);
            Monitor.Exit(this);
            SortContacts();
		}

        public void Insert(MetaContact pWhat)
        {
            Monitor.Enter(this);
            // No sort follows, so the row stays at index 0 until a later SortContacts call moves
            // it into its group.
            m_list.Insert(0, pWhat);
            Monitor.Exit(this);
        }

        public void Clear()
        {
            Monitor.Enter(this);
            m_list.Clear();
            Monitor.Exit(this);
        }

		public void Remove(MetaContact pWhat)
		{
            Monitor.Enter(this);
			m_list.Remove(pWhat);
            Monitor.Exit(this);
			SortContacts();
		}

		public void RemoveAt(int pIndex)
		{
            lock (this)
				m_list.RemoveAt(pIndex);
			SortContacts();
		}

        public void SortContacts()
        {
            // If the lock can't be taken within 100 milliseconds, the pass is logged and skipped,
            // leaving the current order; callers get no signal.
            if (!Monitor.TryEnter(this, 100))
            {
                ElroTor.CrashLog.Debug.WriteLine("tryenter fails", "sortcontacts");
                return;
            }
            // Transfer and fixed rows are set aside so they skip the grouping and can be put back
            // at the very front.
            List<MetaContact> transferList = this.m_list.FindAll(IsTransfer);
            
            RemoveTransfer();
            // Taken after the transfers are removed, so it is comparable with afterCount, which
            // also excludes them.
            int count = this.m_list.Count;

            List<MetaContact> alwaysTop = new List<MetaContact>();
            List<MetaContact> online = new List<MetaContact>();
            List<MetaContact> away = new List<MetaContact>();
            List<MetaContact> offline = new List<MetaContact>();

            // Walking backwards lets RemoveAt(i) run without shifting rows not yet visited; the
            // list is empty when the loop ends.
            for (int i = this.m_list.Count - 1; i >= 0; i--)
            {
                MetaContact x = this.m_list[i];

                // AlwaysOnTop outranks status; away wins over online, and anything neither online
                // nor away counts as offline.
                if (x.AlwaysOnTop)
                {
                    alwaysTop.Add(x);
                }
                else if (x.IsOnline && !x.IsAway)
                {
                    online.Add(x);
                }
                else if (x.IsAway)
                {
                    away.Add(x);
                }
                else
                {
                    offline.Add(x);
                }

                this.m_list.RemoveAt(i);
            }

            // sort using mysort
            MySort.Sort(alwaysTop, 0, alwaysTop.Count - 1);
            // Bounds are the first and last index; an empty group passes 0 and -1.
            MySort.Sort(online, 0, online.Count - 1);
            MySort.Sort(away, 0, away.Count - 1);
            MySort.Sort(offline, 0, offline.Count - 1);


            // Each insert goes in front of the previous one, so the final order is alwaysTop,
            // online, away, offline.
            this.m_list.InsertRange(0, offline);
            this.m_list.InsertRange(0, away);
            this.m_list.InsertRange(0, online);
            this.m_list.InsertRange(0, alwaysTop);

            int afterCount = this.m_list.Count;
            this.m_list.InsertRange(0, transferList);

            Monitor.Exit(this);

            // The count check runs after the transfers are reinserted.
            if (count != afterCount)
            {
                // Thrown after Monitor.Exit, so the lock is not held while the exception
                // propagates.
                throw new NotSupportedException("sorting size mismatch");
            }
        }

        internal int SelectedCount()
        {
            int count = 0;
            // Reads the list without taking the lock.
            for (int i = 0; i < this.m_list.Count; i++)
            {
                if (m_list[i].Selected)
                {
                    count++;
                }
            }

            return count;
        }

        internal void DeleteSelected()
        {
            for (int i = 0; i < this.m_list.Count; i++)
            {
                MetaContact contact = m_list[i];
                if (contact.Selected)
                {
                    // Only one contact is removed per foreach pass, and the loop breaks at once
                    // because the dictionary was modified. The outer loop repeats until it is
                    // empty. Each contact goes to the host before leaving the dictionary, which is
                    // keyed by protocol.
                    while (contact.Contacts.Values.Count > 0)
                    {
                        foreach (Contact c in contact.Contacts.Values)
                        {
                            this.Host.RemoveContact(c);
                            contact.Contacts.Remove(c.Protocol);
                            break;
                        }
                    }

                    contact.Contacts.Clear();
                    this.m_list.RemoveAt(i);
                    // Steps back so the row that shifted into position i is also checked.
                    i--;
                }
            }

            SortContacts();
        }

        internal bool MergeSelected()
        {
            // The first selected row becomes the merge target; every later selected row is
            // absorbed into it.
            MetaContact first = null;
            List<MetaContact> toRemove = new List<MetaContact>();
            for (int i = 0; i < this.m_list.Count; i++)
            {
                if (m_list[i].Selected)
                {
                    if (first == null)
                    {
                        first = this.m_list[i];
                    }
                    else
                    {
                        toRemove.Add(m_list[i]);
                    }
                }
            }

            // Maps protocol to UIN, so each protocol can appear only once in the merged result.
            Dictionary<string, string> newContacts = new Dictionary<string, string>();
            foreach (Contact c in first.Contacts.Values)
            {
                if (!string.IsNullOrEmpty(c.UIN))
                {
                    newContacts.Add(c.Protocol, c.UIN);
                }
            }

            foreach (MetaContact x in toRemove)
            {
                foreach (Contact y in x.Contacts.Values)
                {
                    if (!string.IsNullOrEmpty(y.UIN))
                    {
                        if (newContacts.ContainsKey(y.Protocol))
                        {
                            // Nothing has been removed yet, so every row stays.
                            return false;
                        }

                        newContacts.Add(y.Protocol, y.UIN);

                    }
                }
            }

            // Rows and host contacts are removed only after every protocol check has passed.
            foreach (MetaContact x in toRemove)
            {
                // Only absorbed rows leave the list; the target row stays.
                this.m_list.Remove(x);
                foreach (Contact y in x.Contacts.Values)
                {
                    if (string.IsNullOrEmpty(y.UIN) == false)
                    {
                        this.Host.RemoveContact(y);
                    }
                }
            }

            // Every collected identifier, including the target's own, is sent to the host under
            // the target's display name and colour.
            foreach (KeyValuePair<string, string> pair in newContacts)
            {
                Contact contact = new Contact();
                contact.UIN = pair.Value;
                contact.Protocol = pair.Key;
                contact.GroupColor = first.GetColorString();
                contact.Name = first.Display;
                this.Host.AddContact(contact);
            }


            this.SortContacts();
            return true;
        }

        /// <summary>
        /// Groups the contacts of selected rows by protocol, keeping those with both a UIN and a
        /// protocol. For example, two selected rows each holding one contact on the same protocol
        /// yield one key with a list of two.
        /// </summary>
        internal Dictionary<string, List<Contact>> GetSelected()
        {
            List<Contact> all = new List<Contact>();

            List<MetaContact> selected = this.m_list.FindAll(
                delegate(MetaContact _match)
                {
                    return _match.Selected;
                }
                );

            for (int j = 0; j < selected.Count; j++)
            {
                foreach (Contact c in selected[j].Contacts.Values)
                {
                    if (!String.IsNullOrEmpty(c.UIN) && !String.IsNullOrEmpty(c.Protocol))
                    {
                        all.Add(c);
                    }
                }
            }

            Dictionary<string, List<Contact>> final = new Dictionary<string, List<Contact>>();
            for(int i=0;i<all.Count;i++)
            {
                Contact contact = all[i];
                if (!final.ContainsKey(contact.Protocol))
                {
                    final.Add(contact.Protocol, new List<Contact>());
                }

                final[contact.Protocol].Add(contact);
            }
            return final;
        }

        internal void Reset()
        {
            List<MetaContact> transferList = this.m_list.FindAll(IsTransfer);
            
            RemoveTransfer();
            // The name order becomes the baseline, and the loop below stores each row's position
            // as its SortIndex.
            this.m_list.Sort(MetaContact.CompareName);

            for (int i = 0; i < this.m_list.Count; i++)
            {
                this.m_list[i].SortIndex = i;
            }

            // Transfers were already removed, so the sort sees none; they are reinserted at the
            // front afterwards.
            SortContacts();
            this.m_list.InsertRange(0, transferList);
        }

        internal void RemoveTransfer()
        {
            this.m_list.RemoveAll(IsTransfer);
        }

        private bool IsTransfer(MetaContact obj)
        {
            // Both TransferContact and FixedContact count as transfer rows.
            return obj is TransferContact || obj is FixedContact;
        }

        /// <summary>
        /// when a transfer is moved to another group, we need to do this manually
        /// </summary>
        internal void UpdateTransfers()
        {
            List<MetaContact> transferList = this.m_list.FindAll(IsTransfer);

            RemoveTransfer();
            // Uses MetaContact's default comparison instead of the status grouping.
            this.m_list.Sort();
            this.m_list.InsertRange(0, transferList);
        }

        internal void AddRange(List<MetaContact> pItems)
        {
            // Appends without locking, sorting or assigning SortIndex.
            this.m_list.AddRange(pItems);
        }

        internal List<MetaContact> GetCopy()
        {
            Monitor.Enter(this);
            try
            {
                // A shallow snapshot taken under the lock: the list is new, but the MetaContact
                // objects are shared.
                return new List<MetaContact>(m_list);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
