/*
 * Sorts an inclusive index range of contacts in place with merge sort, merging by shifting
 * elements instead of using a second buffer.
 */
using System;
using System.Collections.Generic;
using Userlist;

namespace ECommunicator.Sort
{
    class MySort
    {
        #region Static members
        public static void Sort(List<UserlistPluginControl.MetaContact> list, int fromPos, int toPos)
        {
            if (fromPos < toPos)
            {
                int m = (fromPos + toPos) / 2;
                Sort(list, fromPos, m);
                Sort(list, m + 1, toPos);

                int i = m;
                int j = m + 1;
                while ((fromPos <= i) && (j <= toPos))
                {
                    // A smaller right element is moved to fromPos and the run shifts right one
                    // place, so i and j advance. Example with [1,3,2]: 3 vs 2 moves 2 forward to
                    // give [1,2,3]. Ties keep the left element first.
                    if (list[fromPos].CompareTo(list[j]) > 0)
                    {
                        UserlistPluginControl.MetaContact x = list[j];
                        for (int k = j - 1; k >= fromPos; k--)
                            list[k + 1] = list[k];

                        list[fromPos] = x;
                        fromPos++;
                        i++;
                        j++;
                    }
                    else
                    {
                        fromPos++;
                    }
                }
            }
        }
        #endregion
    }
}
