/*
 * Models a named group with a show flag and marks it serializable. Two groups are equal when their
 * names match ignoring case, while sorting uses the name's default string comparison.
 */
using System;

namespace ElveNex.SDK
{
    [Serializable()]
    public class CGroup : IEquatable<CGroup>, IComparable<CGroup>
    {
        private string name;
        private bool isShow;

        public CGroup(string name, bool isShow)
        {
            this.name = name;
            this.isShow = isShow;
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public bool IsShow
        {
            get { return isShow; }
            set { isShow = value; }
        }
        public override string ToString()
        {
            return name;
        }
        #region IEquatable<CGroup> 成员

        public bool Equals(CGroup other)
        {
            // Ordinal, case-insensitive, so "Friends" and "FRIENDS" are equal; a null name on
            // either side throws.
            return name.Equals(other.name, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region IComparable<CGroup> 成员

        public int CompareTo(CGroup other)
        {
            // Uses culture-sensitive string.CompareTo on the names.
            return name.CompareTo(other.name);

        }

        #endregion
    }
}
