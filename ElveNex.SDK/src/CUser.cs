/*
 * Models a user keyed by id plus plugin name, with group, status, display name, IP and last-online
 * fields. Equals and GetHashCode both lowercase id and plugin name, so hash collections treat
 * case-only variants as one user. CompareTo orders users by a key built from status, plugin and
 * display name, or by plugin alone in one case. Every constructor chains to the parameterless one
 * first.
 */
using System;

namespace ElveNex.SDK
{
    [Serializable()]
    public class CUser:IEquatable<CUser>,IComparable<CUser>
    {
        private string ip;
        private string last_online;
        private string id;
        private CGroup group;
        private string plugin_name;
        private string status;
        private string statusdesc;
        private string display;

        public string IP
        {
            get { return ip; }
            set { ip = value; }
        }
        public string LastOnline
        {
            get { return last_online; }
            set { last_online = value; }
        }
        public string Id
        {
            get { return id; }
            set { id = value; }
        }
        public CGroup Group
        {
            get { return group; }
            set { group = value; }
        }
        public string Plugin_name
        {
            get { return plugin_name; }
            set { plugin_name = value; }
        }
        public string StatusID
        {
            get { return status; }
            set { status = value; }
        }
        public string StatusDesc
        {
            get { return statusdesc; }
            set { statusdesc = value; }
        }
        public string Display
        {
            get { return display; }
            set { display = value; }
        }
        public CUser()
        {
            // This runs before every other constructor. It leaves id, plugin_name, display and
            // statusdesc as empty strings rather than null, which the ToLower calls in Equals and
            // CompareTo need. last_online is left null.
            id = last_online = plugin_name = display = statusdesc = "";
            last_online = null;
            StatusID = Statuses.OFFLINE;
        }
        public CUser(string display)
            : this()
        {
            // id and plugin_name stay empty, so any two users built this way are equal.
            Display = display;
        }
        public CUser(string id, string display)
            : this()
        {
            this.id = id;
            this.display = display;
        }
        public CUser(string id, string display, string plugin)
            : this(id,display)
        {      
            this.plugin_name = plugin;
        }
        #region IEquatable<CUser> 成员
        bool IEquatable<CUser>.Equals(CUser other)
        {
            // Identity is id plus plugin name, ignoring case: ("A1","p") equals ("a1","P").
            if (this.id.ToLower().CompareTo(other.id.ToLower()) == 0 && this.plugin_name.ToLower().CompareTo(other.plugin_name.ToLower()) == 0)
                return true;
            return false;
        }
        public override bool Equals(object obj)
        {
            if (obj != null && !(obj is System.DBNull))
            {
                CUser u = (CUser)obj;
                try
                {
                    if (this.id.ToLower().CompareTo(u.id.ToLower()) == 0 && this.plugin_name.ToLower().CompareTo(u.plugin_name.ToLower()) == 0)
                        return true;
                }
                catch (System.NullReferenceException)
                {
                    // A null id or plugin_name on either side makes ToLower throw, and that case
                    // is treated as not equal.
                    return false;
                }
            }
            return false;
        }
        public override int GetHashCode()
        {
            // XORs hashes of the same lowercased fields that Equals compares, so equal users hash
            // alike; a null field contributes 0.
            return (id == null ? 0 : id.ToLower().GetHashCode()) ^ (plugin_name == null ? 0 : plugin_name.ToLower().GetHashCode());
        }
        public int CompareTo(CUser other)
        {
            // With the same plugin, each side builds a lowercased key of a status id, the plugin
            // name and its display name, and the keys are compared as strings.
            if (this.plugin_name.Equals(other.plugin_name))
            {
                string thislower = string.Format("{1}{0}{2}", this.plugin_name, other.StatusID, this.display).ToLower();
                string otherlower = string.Format("{1}{0}{2}", other.plugin_name, this.StatusID, other.display).ToLower();
                return thislower.CompareTo(otherlower);
            }
            else if (this.StatusID == Statuses.OFFLINE || other.StatusID == Statuses.OFFLINE)
            {
                string thislower = string.Format("{1}{0}{2}", this.plugin_name, other.StatusID, this.display).ToLower();
                string otherlower = string.Format("{1}{0}{2}", other.plugin_name, this.StatusID, other.display).ToLower();
                return thislower.CompareTo(otherlower);
            }
            else {
                // Neither user is offline and the plugins differ, so order by plugin name alone.
                return this.plugin_name.CompareTo(other.plugin_name);
            }
        }
        #endregion       
    }
}
